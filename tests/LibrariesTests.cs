using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Belsavan.BinarySerializer;
using Belsavan.ComLayer;
using Belsavan.HttpLibrary;
using DalleVio;
using LanneTor;
using Utils;
using Utils.Logging;
using Utils.Statistics;
using ZenvoNor.Logging;
using LogLevel = Utils.Logging.LogLevel;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenvoNor.Tests
{
    public class BinarySerializerTests
    {
        private static object RoundTrip(object msg)
        {
            var buffer = new FlatBuffer(64);
            DalleVio.Serializer.Instance.Serialize(buffer, msg);
            var data = buffer.GetData();
            return DalleVio.Serializer.Instance.Deserialize(new FlatBuffer(data.ToArray()));
        }

        [Fact]
        public void DalleVioMessagesSurviveARoundTrip()
        {
            var asset = (GetAssetMessage)RoundTrip(new GetAssetMessage("package", "asset.png"));
            Assert.Equal("package", asset.PackageName);
            Assert.Equal("asset.png", asset.AssetName);

            var log = (LogMessage)RoundTrip(new LogMessage { Level = LogLevel.Warning, Content = "é ok", EmissionTicks = 42 });
            Assert.Equal(LogLevel.Warning, log.Level);
            Assert.Equal("é ok", log.Content);
            Assert.Equal(42, log.EmissionTicks);

            var stats = (NewStatisticsMessage)RoundTrip(new NewStatisticsMessage("clicks", "3", new DateTime(2024, 3, 1, 13, 5, 9)));
            Assert.Equal("clicks", stats.Type);
            Assert.Equal("2024-03-01 13:05:09", stats.TimeStamp);

            Assert.Equal(ApiClient.ProtocolVersion, ((HandshakeMessage)RoundTrip(new HandshakeMessage())).Version);
            Assert.IsType<WatchdogMessage>(RoundTrip(new WatchdogMessage()));
        }

        public class Group { public Item[] Items; }
        public class Item { public string[] Names; }

        [Fact]
        public void ArraysInsideArrayElementsSurviveARoundTrip()
        {
            var serializer = new BinarySerializer(new[] { typeof(Group) });
            var buffer = new FlatBuffer(64);
            serializer.Serialize(buffer, new Group { Items = new[] { new Item { Names = new[] { "a" } }, new Item { Names = new[] { "b", "c" } } } });
            var copy = serializer.Deserialize<Group>(buffer.GetData().ToArray());
            Assert.Equal(new[] { "a", "b", "c" }, copy.Items.SelectMany(i => i.Names));
        }
    }

    public class ComLayerTests
    {
        [Fact]
        public void ServerAndClientExchangeMessagesOnLoopback()
        {
            using (var server = new ChannelServer())
            using (var client = new ChannelClient(server.Port))
            {
                var accept = Task.Run(() => server.Open());
                client.Open();
                Assert.True(accept.Wait(5000));

                var payload = Encoding.UTF8.GetBytes("hello server");
                Assert.True(client.SendMessage(payload, 0, payload.Length));
                var received = new ByteBuffer(4);
                Assert.True(server.ReceiveMessage(received, out int length));
                Assert.Equal("hello server", Encoding.UTF8.GetString(received.GetUnderlyingArray(), 0, length));

                var answer = Encoding.UTF8.GetBytes("hello client");
                Assert.True(server.SendMessage(answer, 0, answer.Length));
                Assert.True(client.ReceiveMessage(received, out length));
                Assert.Equal("hello client", Encoding.UTF8.GetString(received.GetUnderlyingArray(), 0, length));

                // A closed peer ends the reads with false instead of throwing.
                server.Dispose();
                Assert.False(client.ReceiveMessage(received, out length));
            }
        }

        [Fact]
        public void ClientFailsToOpenWithoutServer()
        {
            int port;
            using (var server = new ChannelServer())
                port = server.Port;
            Assert.ThrowsAny<Exception>(() => new ChannelClient(port).Open());
        }
    }

    public class LanneTorTests
    {
        private class Ctx
        {
            public readonly List<string> Trace = new List<string>();
            public readonly Signal Go = new Signal(false);
            public int Failures;
        }

        [Fact]
        public void TreeNodesDecideAsDocumented()
        {
            var tree = new Selector<Ctx>("root",
                new SignalDecorator<Ctx>("go", c => c.Go,
                    new Sequence<Ctx>("signalled",
                        new ActionNode<Ctx>("a", c => c.Trace.Add("a")),
                        new ActionNode<Ctx>("b", c => c.Trace.Add("b")))),
                new TimerDecorator<Ctx>(TimeSpan.FromMilliseconds(200),
                    new ActionNode<Ctx>("timer", c => c.Trace.Add("timer"))),
                new RetryDecorator<Ctx>(3, new ActionNode<Ctx>("flaky", c =>
                {
                    if (++c.Failures < 3) throw new InvalidOperationException("not yet");
                    c.Trace.Add("retried");
                })));
            var ctx = new Ctx();

            // No signal, timer not due: the retry branch runs until its third attempt succeeds.
            tree.Run(ctx);
            Assert.Equal(new[] { "retried" }, ctx.Trace);

            // A raised signal lets its sequence run once, then it is consumed.
            ctx.Go.Raise();
            tree.Run(ctx);
            Assert.Equal(new[] { "retried", "a", "b" }, ctx.Trace);

            Thread.Sleep(250);
            tree.Run(ctx);
            Assert.Equal("timer", ctx.Trace.Last());
        }

        [Fact]
        public void FailuresPropagateWhereNoNodeHandlesThem()
        {
            var ctx = new Ctx();
            var retry = new RetryDecorator<Ctx>(2, new ActionNode<Ctx>("always", c => { c.Failures++; throw new Exception("boom"); }));
            var ex = Assert.Throws<Exception>(() => retry.Run(ctx));
            Assert.Equal("All attempts failed", ex.Message);
            Assert.Equal(2, ctx.Failures);

            var sequence = new Sequence<Ctx>("stops",
                new ActionNode<Ctx>("fail", c => throw new Exception("first")),
                new ActionNode<Ctx>("never", c => c.Trace.Add("never")));
            Assert.ThrowsAny<Exception>(() => sequence.Run(ctx));
            Assert.Empty(ctx.Trace);

            Assert.Throws<ExpectedException>(() => new Selector<Ctx>("empty").Run(ctx));
            Assert.Throws<ExpectedException>(() => new SignalDecorator<Ctx>("off", c => c.Go, new WaitNode<Ctx>(TimeSpan.Zero)).Run(ctx));
        }

        [Fact]
        public void TimeoutDecoratorCutsOffASlowChild()
        {
            var ctx = new Ctx();
            using (var timeout = new TimeoutDecorator<Ctx>("slow once", TimeSpan.FromMilliseconds(100), new ActionNode<Ctx>("child", c =>
            {
                if (c.Failures++ == 0) Thread.Sleep(2000);
                c.Trace.Add("done");
            })))
            {
                Assert.Throws<TimeoutException>(() => timeout.Run(ctx));
                // The abort of the run that timed out does not fail the next one, a tick later.
                Thread.Sleep(500);
                timeout.Run(ctx);
                Assert.Equal(new[] { "done" }, ctx.Trace);
            }
        }
    }

    public class HttpLibraryTests
    {
        public class EchoResult : ResultBase
        {
            public string Echo;
        }

        public class EchoRequest : RequestBase<EchoResult>
        {
            public string Name;
            public string Endpoint = "echo";

            public override Task<ApiAnswer<EchoResult>> Send(HttpClientConfiguration config, CancellationToken cancelToken)
            {
                return Run(config, HttpMethod.Post, HttpRequestFactory.ContentType.Json, Endpoint, cancelToken);
            }
        }

        public class FormRequest : RequestBase<EchoResult>
        {
            public double Ratio = 0.5;

            public override Task<ApiAnswer<EchoResult>> Send(HttpClientConfiguration config, CancellationToken cancelToken)
            {
                return Run(config, HttpMethod.Post, HttpRequestFactory.ContentType.UrlEncoded, "form", cancelToken);
            }
        }

        [Fact]
        public void RequestReadsSuccessAndFailureAnswers()
        {
            int port = FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            var serve = Task.Run(() =>
            {
                for (int i = 0; i < 4; i++)
                {
                    var context = listener.GetContext();
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    string reply;
                    switch (context.Request.Url.AbsolutePath)
                    {
                        case "/echo":
                            reply = "{\"success\":true,\"message\":\"ok\",\"data\":{\"echo\":" + Newtonsoft.Json.Linq.JObject.Parse(body)["name"].ToString(Newtonsoft.Json.Formatting.None) + "}}";
                            break;
                        case "/form":
                            reply = "{\"success\":true,\"data\":{\"echo\":\"" + body + "\"}}";
                            break;
                        case "/broken":
                            reply = "not json";
                            break;
                        default:
                            context.Response.StatusCode = 500;
                            reply = "{}";
                            break;
                    }
                    var bytes = Encoding.UTF8.GetBytes(reply);
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            });
            try
            {
                var config = new HttpClientConfiguration(new Uri($"http://127.0.0.1:{port}/"), 5000, 2, false);

                var ok = new EchoRequest { Name = "zen" }.Send(config, CancellationToken.None).Result;
                Assert.True(ok.Success, ok.Message);
                Assert.Equal("zen", ok.Data.Echo);

                // Form fields read the same whatever the machine's culture.
                var culture = Thread.CurrentThread.CurrentCulture;
                Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("fr-FR");
                try
                {
                    Assert.Equal("ratio=0.5", new FormRequest().Send(config, CancellationToken.None).Result.Data.Echo);
                }
                finally
                {
                    Thread.CurrentThread.CurrentCulture = culture;
                }

                var failed = new EchoRequest { Endpoint = "fail" }.Send(config, CancellationToken.None).Result;
                Assert.False(failed.Success);
                Assert.Equal(RequestFailureReason.HttpFailure, failed.FailureReason);
                Assert.Equal(HttpStatusCode.InternalServerError, failed.HttpStatusCode);

                var broken = new EchoRequest { Endpoint = "broken" }.Send(config, CancellationToken.None).Result;
                Assert.False(broken.Success);
                Assert.Equal(RequestFailureReason.InvalidResponseFormat, broken.FailureReason);
                Assert.True(serve.Wait(5000));
            }
            finally
            {
                listener.Close();
            }

            var offline = new EchoRequest().Send(new HttpClientConfiguration(new Uri($"http://127.0.0.1:{port}/"), 5000, 2, false), CancellationToken.None).Result;
            Assert.Equal(RequestFailureReason.NetworkFailure, offline.FailureReason);
        }

        internal static int FreePort()
        {
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }

    public class UtilsTests
    {
        /// <summary>
        /// The logger is shared: a burst caught during an earlier test blocks messages for 10 s.
        /// </summary>
        internal static void WaitUntilLogsPass()
        {
            string probe = "probe " + NewMarker();
            var passed = new ManualResetEventSlim();
            Action<CloudLogMessage> handler = m => { if (m.Content == probe) passed.Set(); };
            Logger.MessageLogged += handler;
            try
            {
                for (int i = 0; i < 30 && !passed.IsSet; i++)
                {
                    Logger.Log(LogLevel.Warning, probe);
                    passed.Wait(1000);
                }
            }
            finally
            {
                Logger.MessageLogged -= handler;
            }
        }

        /// <summary>
        /// Letters only, since messages that differ only in digits count as alike.
        /// </summary>
        private static string NewMarker() => Guid.NewGuid().ToString("N").Where(char.IsLetter).Aggregate("", (s, c) => s + c);

        /// <summary>
        /// Runs test once the logger lets messages through, with the messages it passes on and a
        /// fresh marker.
        /// </summary>
        private static void WithLoggedMessages(Action<List<CloudLogMessage>, string> test)
        {
            WaitUntilLogsPass();
            var seen = new List<CloudLogMessage>();
            Action<CloudLogMessage> handler = seen.Add;
            Logger.MessageLogged += handler;
            try
            {
                test(seen, NewMarker());
            }
            finally
            {
                Logger.MessageLogged -= handler;
            }
        }

        [Fact]
        public void AntiSpamFilterSwapsTheTenthRepeatForAWarningAndDropsTheRest()
        {
            WithLoggedMessages((seen, marker) =>
            {
                for (int i = 0; i < 15; i++)
                    Logger.Log(LogLevel.Info, "spam {0} {1}", marker, i);
                Logger.Log(LogLevel.Info, "different " + marker);
                // Debug messages are never filtered.
                for (int i = 0; i < 12; i++)
                    Logger.Log(LogLevel.Debug, "debug " + marker);

                Assert.Equal(10, seen.Count(m => m.Content.StartsWith("spam " + marker)));
                Assert.Single(seen, m => m.Content.Contains("anti-spam protection"));
                Assert.Single(seen, m => m.Content == "different " + marker);
                Assert.Equal(12, seen.Count(m => m.Content == "debug " + marker));
            });
        }

        [Fact]
        public void AntiBurstProtectionBlocksARapidStreamForTenSeconds()
        {
            WithLoggedMessages((seen, marker) =>
            {
                for (int i = 0; i < 120; i++)
                    Logger.Log(LogLevel.Info, "burst " + marker + new string('x', i));
                Assert.Single(seen, m => m.Content.Contains("anti-burst protection"));
                Assert.DoesNotContain(seen, m => m.Content == "burst " + marker + new string('x', 119));

                Thread.Sleep(10100);
                Logger.Log(LogLevel.Info, "after " + marker);
                Assert.Contains(seen, m => m.Content == "after " + marker);
            });
        }

        [Fact]
        public void EventsCarryTheirOutcome()
        {
            CloudEvent ended = null;
            Action<CloudEvent> handler = e => ended = e;
            Logger.EventEnded += handler;
            try
            {
                var evt = Logger.BeginEvent(CloudEventType.ClientUpdating, 7);
                Assert.Null(evt.Success);
                Logger.EndEvent(evt, false, "because");
                Assert.Same(evt, ended);
                Assert.False(evt.Success.Value);
                Assert.Equal("because", evt.DebugInfo);
            }
            finally
            {
                Logger.EventEnded -= handler;
            }
        }

        [Fact]
        public void StatisticsStoredAfterAFailedUploadArePendingAgain()
        {
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            var stats = Statistics.Instance;
            stats.StoragePath = Path.Combine(dir, "statistics.pending");
            try
            {
                stats.TakePendingEntries();
                stats.AddEntry(new CloudStatisticsMessage("a", "1", "2024-01-01 00:00:00", 3));
                var taken = stats.TakePendingEntries();
                Assert.Single(taken);
                Assert.Empty(stats.TakePendingEntries());

                stats.StoreEntriesLocally(taken);
                Assert.True(File.Exists(stats.StoragePath));
                var again = stats.TakePendingEntries();
                Assert.Equal("a", again.Single().Type);
                Assert.Equal(3, again.Single().ProgramId);
                Assert.False(File.Exists(stats.StoragePath));
            }
            finally
            {
                stats.StoragePath = null;
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void ManualResetEventStopsWaitingWhenTold()
        {
            using (var evt = new AtrManualResetEvent(false))
            {
                int asked = 0;
                Assert.False(evt.WaitOne(_ => ++asked < 3));
                Assert.Equal(3, asked);
                evt.Set();
                Assert.True(evt.WaitOne(_ => false));
            }
        }

        [Fact]
        public void DynamicPathResolvesKnownVariablesOnly()
        {
            var vars = new Dictionary<string, string> { ["programs"] = "/data/programs" };
            Assert.Equal("/data/programs/app/%other%", new DynamicPath("%programs%/app/%other%").Resolve(vars));
        }
    }
}
