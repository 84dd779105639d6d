/*
 * Checks which request each input queues and what it carries. Each test fills one EventManager
 * through HandleCLICommand, ReceiveTestMessage, Attach or Detach, or by invoking its private
 * system-event handlers. It then takes every item with Drain and compares type, source, process
 * id, command string, parameters and sender. The tests rely on GetNextEvent giving items first in,
 * first out, and null once the queue is empty.
 */
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Win32;
using PRIRETIA.ACE.MOM.Foundation;
using PRIRETIA.ACE.MOM.Implementation;
using Xunit;

namespace PRIRETIA.ACE.MOM.Tests
{
    public class EventManagerTests
    {
        /// <summary>
        /// An empty connection, used so a test can check that Attach keeps the very instance it was
        /// given.
        /// </summary>
        private class Client : ICCCConnect
        {
        }

        /// <summary>
        /// xUnit builds a new class instance for each test, so each test starts with an empty
        /// queue.
        /// </summary>
        private readonly EventManager manager = new EventManager();

        /// <summary>
        /// Takes items in queue order until GetNextEvent returns null, which leaves the queue
        /// empty.
        /// </summary>
        private List<EventItem> Drain()
        {
            List<EventItem> items = new List<EventItem>();
            EventItem item;
            while ((item = manager.GetNextEvent()) != null)
            {
                items.Add(item);
            }
            return items;
        }

        /// <summary>
        /// Each row sends one command by both entry points and expects the same type and source
        /// from each; only Start and Stop count as CLI, and LogOff and FastUserSwitch map onto
        /// ShutDown and Quiesce.
        /// </summary>
        [Theory]
        [InlineData("Start", EventType.StartComponent, EventSource.CLI)]
        [InlineData("Stop", EventType.StopComponent, EventSource.CLI)]
        [InlineData("Shutdown", EventType.ShutDown, EventSource.System)]
        [InlineData("LogOff", EventType.ShutDown, EventSource.System)]
        [InlineData("StopAllCCCs", EventType.StopAllCCCs, EventSource.System)]
        [InlineData("FastUserSwitch", EventType.Quiesce, EventSource.System)]
        [InlineData("Quiesce", EventType.Quiesce, EventSource.System)]
        [InlineData("Resume", EventType.Resume, EventSource.System)]
        [InlineData("ReStart", EventType.ReStart, EventSource.System)]
        [InlineData("Dispose", EventType.Dispose, EventSource.System)]
        [InlineData("Rebuild", EventType.Rebuild, EventSource.System)]
        public void CommandLineAndTestMessageQueueTheCommandsItem(string command, EventType type, EventSource source)
        {
            // Upper case here and lower case on the next line show that command words match
            // regardless of case.
            manager.HandleCLICommand(new[] { command.ToUpperInvariant(), "Display" });
            // A test message needs the word test first, followed by the command and the component.
            manager.ReceiveTestMessage(new[] { "TEST", command.ToLowerInvariant(), "Display" });

            List<EventItem> items = Drain();
            Assert.Equal(2, items.Count);
            foreach (EventItem item in items)
            {
                Assert.Equal(type, item.Type);
                Assert.Equal(source, item.Source);
                // With no client, the process id is -1 and there is no sender, and only CLI
                // commands keep the component name as their command string.
                Assert.Equal(-1, item.PID);
                Assert.Equal(source == EventSource.CLI ? "Display" : null, item.CommandString);
                Assert.Null(item.Parameter);
                Assert.Null(item.CCCSender);
            }
        }

        [Fact]
        public void StartPassesTheArgumentsAfterTheComponentAsParameters()
        {
            // Arguments after the component, here a and b, become the item's Parameter in order.
            manager.HandleCLICommand(new[] { "Start", "Display", "a", "b" });

            EventItem item = Assert.Single(Drain());
            Assert.Equal("Display", item.CommandString);
            Assert.Equal(new[] { "a", "b" }, item.Parameter);
        }

        [Fact]
        public void InstallQueuesOneGivenPathElseTheDefaultProxy()
        {
            // Install takes a path only when it is the sole argument; with no path, with two
            // arguments, or from a test message, the item holds MOM.InstallProxy.exe.
            manager.HandleCLICommand(new[] { "Install", @"C:\setup\Proxy.exe" });
            manager.HandleCLICommand(new[] { "Install" });
            manager.HandleCLICommand(new[] { "Install", "a", "b" });
            manager.ReceiveTestMessage(new[] { "test", "Install", @"C:\setup\Proxy.exe" });

            List<string> paths = Drain().ConvertAll(item => item.Type + " " + item.Source + " " + item.CommandString);
            Assert.Equal(new List<string> { @"Install CLI C:\setup\Proxy.exe", "Install CLI MOM.InstallProxy.exe",
                "Install CLI MOM.InstallProxy.exe", "Install CLI MOM.InstallProxy.exe" }, paths);
        }

        [Fact]
        public void IncompleteOrUnknownRequestsQueueNothing()
        {
            // Null or empty input, an unknown command, Start or Stop without a component, and test
            // messages that lack the test marker, a command or a component all queue nothing.
            manager.HandleCLICommand(null);
            manager.HandleCLICommand(new string[0]);
            manager.HandleCLICommand(new[] { "Unknown", "Display" });
            manager.HandleCLICommand(new[] { "Start" });
            manager.HandleCLICommand(new[] { "Stop" });
            manager.ReceiveTestMessage(null);
            manager.ReceiveTestMessage(new[] { "client", "Shutdown" });
            manager.ReceiveTestMessage(new[] { "test" });
            manager.ReceiveTestMessage(new[] { "test", "Start" });

            Assert.Equal(0, manager.GetEventCount());
            Assert.Null(manager.GetNextEvent());
        }

        [Fact]
        public void AttachAndDetachQueueTheClientProcess()
        {
            Client client = new Client();
            // A null connection is still queued; only Attached items keep the sender, and Detach
            // carries just the process id.
            manager.Attach(42, client);
            manager.Attach(43, null);
            manager.Detach(42);

            List<EventItem> items = Drain();
            Assert.Equal("Attached Attached Detached", string.Join(" ", items.ConvertAll(item => item.Type)));
            Assert.Equal(new List<int> { 42, 43, 42 }, items.ConvertAll(item => item.PID));
            Assert.All(items, item => Assert.Equal(EventSource.CCC, item.Source));
            Assert.Same(client, items[0].CCCSender);
            Assert.Null(items[1].CCCSender);
            Assert.Null(items[2].CCCSender);
        }

        [Fact]
        public void ConsumerIsToldOfEachRequestAndTakesThemFirstInFirstOut()
        {
            // The event is raised once for each queued item before the consumer takes any, so all
            // three stay counted until Drain.
            int raised = 0;
            manager.EventReceived += delegate { raised++; };
            manager.Attach(7, null);
            manager.HandleCLICommand(new[] { "Quiesce" });
            manager.Detach(7);

            Assert.Equal(3, raised);
            Assert.Equal(3, manager.GetEventCount());
            Assert.Equal("Attached Quiesce Detached", string.Join(" ", Drain().ConvertAll(item => item.Type)));
            Assert.Equal(0, manager.GetEventCount());
            Assert.Null(manager.GetNextEvent());
        }

        [Fact]
        public void SystemEventsHookAndUnhookWithoutError()
        {
            // Starting twice, stopping, starting again and disposing twice must not throw, and
            // hooking on its own queues nothing.
            manager.StartEventReceive();
            manager.StartEventReceive();
            manager.StopEventReceive();
            manager.StartEventReceive();
            manager.Dispose(true);
            manager.Dispose(true);

            Assert.Equal(0, manager.GetEventCount());
        }

        // Mono never raises SystemEvents, so the handlers that StartEventReceive hooks are called directly.
        private void Raise(string handler, object args)
        {
            // The handlers are private instance methods that take a sender and event args, and the
            // sender is passed as null.
            typeof(EventManager).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(manager, new[] { null, args });
        }

        [Fact]
        public void SessionAndPowerEventsQueueShutdownQuiesceAndResume()
        {
            // Seven raises are expected to yield only five items, so two of these inputs queue
            // nothing.
            Raise("SystemEvents_SessionEnding", new SessionEndingEventArgs(SessionEndReasons.Logoff));
            Raise("SystemEvents_SessionEnding", new SessionEndingEventArgs(SessionEndReasons.SystemShutdown));
            Raise("SystemEvents_SessionSwitch", new SessionSwitchEventArgs(SessionSwitchReason.ConsoleDisconnect));
            Raise("SystemEvents_SessionSwitch", new SessionSwitchEventArgs(SessionSwitchReason.SessionLock));
            Raise("SystemEvents_SessionSwitch", new SessionSwitchEventArgs(SessionSwitchReason.ConsoleConnect));
            Raise("SystemEvents_PowerModeChanged", new PowerModeChangedEventArgs(PowerModes.Suspend));
            Raise("SystemEvents_PowerModeChanged", new PowerModeChangedEventArgs(PowerModes.Resume));

            List<EventItem> items = Drain();
            Assert.Equal("ShutDown ShutDown Quiesce Resume Resume", string.Join(" ", items.ConvertAll(item => item.Type)));
            Assert.All(items, item => Assert.Equal(EventSource.System, item.Source));
        }
    }
}
