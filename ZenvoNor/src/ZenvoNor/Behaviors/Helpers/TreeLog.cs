/*
 * Turns side effects (frontend task updates, log lines, and the begin and end of cloud events)
 * into behavior-tree action nodes over State, so they can sit inside sequences and selectors.
 * Every helper wraps its ActionNode in a Succeeder. The level-specific helpers all go through the
 * format-string Log. EventDecorator combines the begin and end calls around a child node, with one
 * event variable shared between its steps.
 */
using LanneTor;
using ZenvoNor.Logging;
using JetBrains.Annotations;
using Utils.Logging;
using static Utils.Logging.Logger;

namespace ZenvoNor.Behaviors.Helpers
{
    internal static class TreeLog
    {
        internal static TreeNode<State> MainTaskChanged([NotNull] string task)
        {
            return new Succeeder<State>(new ActionNode<State>("Set frontend main task: " + task,
                ctx => { Factory.FactoryBinder.Frontend.OnMainTaskChanged(task); }));
        }

        internal static TreeNode<State> SubTaskChanged([NotNull] string task)
        {
            return new Succeeder<State>(new ActionNode<State>("Set frontend sub task: " + task,
                ctx => { Factory.FactoryBinder.Frontend.OnSubTaskChanged(task); }));
        }

        internal static TreeNode<State> Log(LogLevel level, [NotNull] string format, params object[] args)
        {
            // string.Format runs once here to build the node label, so a format string that does
            // not match args throws when the tree is built; the logger receives format and args
            // again each time the node runs.
            return new Succeeder<State>(new ActionNode<State>("Log: " + string.Format(format, args),
                ctx => { Logger.Log(level, format, args); }));
        }

        /// <summary>
        /// The message is computed from the context each time the node runs, which is why the label
        /// cannot show it.
        /// </summary>
        internal static TreeNode<State> Log(LogLevel level, [NotNull] System.Func<State, string> futureMessage)
        {
            return
                new Succeeder<State>(new ActionNode<State>("Log: <dynamic message>",
                    ctx => { Logger.Log(level, futureMessage(ctx)); }));
        }

        internal static TreeNode<State> Debug([NotNull] string format, params object[] args)
        {
            return Log(LogLevel.Debug, format, args);
        }

        internal static TreeNode<State> Info([NotNull] string format, params object[] args)
        {
            return Log(LogLevel.Info, format, args);
        }

        internal static TreeNode<State> Warning([NotNull] string format, params object[] args)
        {
            return Log(LogLevel.Warning, format, args);
        }

        internal static TreeNode<State> Error([NotNull] string format, params object[] args)
        {
            return Log(LogLevel.Error, format, args);
        }

        internal static TreeNode<State> BeginEvent(CloudEventType type, System.Action<State, CloudEvent> storeEventFunc = null)
        {
            return new Succeeder<State>(new ActionNode<State>("Begin event: " + type.ToString(),
                ctx =>
                {
                    var evt = Logger.BeginEvent(type);
                    // Without storeEventFunc the event is begun but kept nowhere, so no
                    // EventFailed or EventSuccessful node can later end it.
                    if (storeEventFunc != null) storeEventFunc(ctx, evt);
                }));
        }

        /// <summary>
        /// eventProviderFunc must return the event stored by a matching BeginEvent; it is read when
        /// this node runs, not when the tree is built.
        /// </summary>
        internal static TreeNode<State> EventFailed(System.Func<State, CloudEvent> eventProviderFunc)
        {
            return new Succeeder<State>(new ActionNode<State>("End event with failure",
                ctx => { Logger.EndEvent(eventProviderFunc(ctx), false); }));
        }
        
        internal static TreeNode<State> EventSuccessful(System.Func<State, CloudEvent> eventProviderFunc)
        {
            return new Succeeder<State>(new ActionNode<State>("End event with success",
                ctx => { Logger.EndEvent(eventProviderFunc(ctx), true); }));
        }

        internal static TreeNode<State> EventDecorator(CloudEventType type, TreeNode<State> child)
        {
            // Captured by all three lambdas below, so one variable is shared by every run of the
            // returned tree: each begin step overwrites it, and the end steps close whichever
            // event was begun last.
            CloudEvent evt = null;

            var seq = new Sequence<State>("EventDecorator");

            seq.Add(new Succeeder<State>(new ActionNode<State>("Begin event",
                ctx =>
                {
                    evt = Logger.BeginEvent(type);
                })));
            
            // The failure step is the selector's fallback after the child, and its Succeeder is
            // negated, so when it runs the selector does not report success and the final success
            // step is skipped.
            var sel = new Selector<State>("Logging wrapper around " + child.Identifier) {child,
                !new Succeeder<State>(new ActionNode<State>("Event failure",
                    ctx => { Logger.EndEvent(evt, false); }))
            };
            seq.Add(sel);
            
            seq.Add(new Succeeder<State>(new ActionNode<State>("Event success",
                ctx => { Logger.EndEvent(evt, true); })));
            return seq;
        }
    }
}
