/*
 * Builds behavior trees for shutting down or rebooting the device and for restarting the client.
 * Each getter returns a new tree: a first step (an info log, or a cloud event for the restart),
 * then a selector that tries the action followed by a progress log and falls back to an error log.
 */
using LanneTor;
using ZenvoNor.Behaviors.Helpers;
using static Factory.FactoryBinder;
using static Belsavan.ZalteLor.ZalteLorClient;
using State = ZenvoNor.State;

namespace ZenvoNor.Behaviors
{
    static class OSBehaviors
    {
        public static TreeNode<State> ShutdownDevice
        {
            get
            {
                var seq = new Sequence<State>("Shutdown");

                seq.Add(TreeLog.Info("Shutting down device..."));

                // If the shutdown branch does not succeed, the selector moves to its second child
                // and logs the failure instead.
                seq.Add(
                    new Selector<State>("")
                    {
                        new Sequence<State>("")
                        {
                            new ActionNode<State>("OS.ShutdownDevice", ctx => OS.ShutdownDevice()),
                            TreeLog.Info("Device shutdown in progress")
                        },
                        TreeLog.Error("Device shutdown failed")
                    });

                return seq;
            }
        }

        public static TreeNode<State> RebootDevice
        {
            get
            {
                // Same shape as ShutdownDevice, with OS.RebootDevice as the action.
                var seq = new Sequence<State>("Reboot");

                seq.Add(TreeLog.Info("Rebooting device..."));

                seq.Add(
                    new Selector<State>("")
                    {
                        new Sequence<State>("")
                        {
                            new ActionNode<State>("OS.RebootDevice", ctx => OS.RebootDevice()),
                            TreeLog.Info("Device reboot in progress")
                        },
                        TreeLog.Error("Device reboot failed")
                    });

                return seq;
            }
        }

        public static TreeNode<State> RestartClient
        {
            get
            {
                var seq = new Sequence<State>("Restart client");

                // No storeEventFunc is passed, so this ClientRestarting event is begun but not
                // kept for a later end call.
                seq.Add(TreeLog.BeginEvent(Logging.CloudEventType.ClientRestarting));

                seq.Add(
                    new Selector<State>("")
                    {
                        new Sequence<State>("")
                        {
                            // The restart is not performed here: the shared ZenvoNorClient
                            // instance is stopped and RestartClientOnTreeRootStopped is set on it.
                            new ActionNode<State>("Stop TreeRoot async and restart client", ctx =>
                            {
                                ZenvoNorClient.Instance.Stop();
                                ZenvoNorClient.Instance.RestartClientOnTreeRootStopped = true;
                            }),
                            TreeLog.Info("Client restart in progress")
                        },
                        TreeLog.Error("Client restart failed")
                    });

                return seq;
            }
        }
    }
}
