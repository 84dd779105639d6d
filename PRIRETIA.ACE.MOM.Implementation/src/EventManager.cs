/*
 * Collects requests from attaching processes, command-line arguments, test messages and Windows
 * session and power notifications, and turns each into an EventItem queued in a shared
 * double-ended queue. Every producer path builds the item, appends it under the queue's SyncRoot
 * lock and only then raises EventReceived. A listener woken by that event fetches work through
 * GetNextEvent, which returns null once the queue is empty. StartEventReceive and StopEventReceive
 * subscribe and unsubscribe the system-event handlers, guarded by a flag so repeated calls do not
 * double the subscriptions, and Dispose unhooks them as well.
 */
using System;
using System.Collections.Generic;

using PRIRETIA.ACE.LOG.Foundation;
using PRIRETIA.ACE.MOM.Implementation.StateMachineToolkit;
using PRIRETIA.ACE.MOM.Implementation.Utility;
using PRIRETIA.ACE.MOM.Foundation;
using Microsoft.Win32;

namespace PRIRETIA.ACE.MOM.Implementation
{
    public sealed class EventManager  :  MBRO,
                                         IEventManager,
                                         IMOM,
                                         IMOMConnect,
                                         IMOMTest
    {
        #region IEventManager Members

        /// <summary>
        /// Raised once per queued item with EventArgs.Empty; it carries no data, so handlers must
        /// call GetNextEvent to fetch the actual request.
        /// </summary>
        public event System.EventHandler EventReceived;

        #endregion
        
        /// <summary>
        /// Pending EventItems; every read and write locks its SyncRoot because items are added and
        /// removed from several entry points that may be called on different threads.
        /// </summary>
        private Deque QueueManager_;
        /// <summary>
        /// Default install command, used when an Install request supplies no path of its own.
        /// </summary>
        readonly string InstallProxyPath = "MOM.InstallProxy.exe";
        private Object LockObject = new Object();

        public EventManager()
        {
            // Created here so the SyncRoot used as the lock target exists before any producer or
            // consumer touches the queue.
            QueueManager_ = new Deque();
        }

        #region IEventManager Members

        /// <summary>
        /// Repeated calls add no second subscription because HookUpSystemEventsHandlers checks
        /// AreEventsHooked first.
        /// </summary>
        public void StartEventReceive()
        {
            HookUpSystemEventsHandlers();
        }

        public void StopEventReceive()
        {
            UnHookSystemEventsHandlers();
        }

        /// <summary>
        /// Removes and returns the front item, or null when the queue is empty, so a consumer can
        /// drain pending work by calling it until it gets null.
        /// </summary>
        public EventItem GetNextEvent()
        {
            EventItem retItem = null;

            // The count check and the pop happen under one lock so no other thread can empty the
            // queue between them.
            lock (QueueManager_.SyncRoot)
            {
                if (QueueManager_.Count > 0)
                {
                    retItem = (EventItem)QueueManager_.PopFront();
                }
                else
                {
                    retItem = null;
                }
            }

            return retItem;
        }
        /// <summary>
        /// The value is only a snapshot; another thread may add or remove items as soon as the lock
        /// is released.
        /// </summary>
        public int GetEventCount()
        {
            int count;
            lock (QueueManager_.SyncRoot)
            {
                count = QueueManager_.Count;
            }

            return count;
        }

        #endregion

        #region IMBRO Members

        /// <summary>
        /// The disposing flag is not consulted; it unhooks the static SystemEvents handlers, which
        /// would otherwise keep this instance reachable and keep queuing items.
        /// </summary>
        public void Dispose(bool disposing)
        {
            MOMTrace.WritetoTrace("Diposing event Manager");
            StopEventReceive();
        }

        #endregion

        #region IMOM
        #region IMOMConnect Members
        /// <summary>
        /// Queues an Attached item carrying the remote connection and its process ID; any exception
        /// is logged and swallowed, so it never reaches the caller.
        /// </summary>
        public void Attach(int pid, ICCCConnect RemoteCCC)
        {
            try
            {
                MOMTrace.WritetoTrace("Event Received: Attach from process# " + pid.ToString());
                EventItem  item = new EventItem();
                item.CCCSender = RemoteCCC;
                item.Source = EventSource.CCC;
                item.Type = EventType.Attached;
                item.PID = pid;
                PushEventBack(item);
                RaiseEventReceived();
            }
            catch (Exception ex)
            {
                LogMessages.Exception(ex);
                MOMTrace.WritetoTrace("in Attach - " + ex.Message, "Error");
            }
        }

        /// <summary>
        /// Queues a Detached item for the process with no connection attached; unlike Attach this
        /// path has no try/catch, so an exception here reaches the caller.
        /// </summary>
        public void Detach(int pid)
        {
            MOMTrace.WritetoTrace("Event Received: Detatch, from process# " + pid.ToString());
            EventItem item = new EventItem();
            item.CCCSender = null;
            item.Source = EventSource.CCC;
            item.Type = EventType.Detached;
            item.PID = pid;
            PushEventBack(item);
            RaiseEventReceived();
        }
        #endregion
        #region IMOMCLIConnect Members

        /// <summary>
        /// Dispatches on args[0], compared case-insensitively with the invariant culture; a null or
        /// empty array or an unknown command queues nothing, and exceptions are logged rather than
        /// thrown.
        /// </summary>
        public void HandleCLICommand(string[] args)
        {
            try
            {
                if (args != null)
                {
                    if (args.Length > 0)
                    {
                        string commandName = args[0];
                        string componentName;
                        // Two arguments start a component plainly, more than two pass the extras
                        // as parameters, and a bare Start with no name matches neither branch and
                        // queues nothing.
                        if (String.Equals(commandName, "Start", StringComparison.InvariantCultureIgnoreCase))
                        {
                            //start component && start component with parameter -- perform same action for now
                            if (args.Length == 2)
                            {
                                componentName = args[1];
                                MOMTrace.WritetoTrace("CLI: Start Component");
                                SendStartComponent(componentName);
                            }
                            else if (args.Length > 2)
                            {
                                componentName = args[1];
                                // Every argument after the component name becomes a parameter,
                                // e.g. {"Start","Comp","a","b"} gives length 4 - 2 = 2 and the
                                // array {"a","b"}.
                                string[] parameters = new string[args.Length - 2];
                                int count = 0;
                                MOMTrace.WritetoTrace("CLI: Start Component with Parameter");
                                for (int i = 2; i <= args.Length - 1; i++)
                                {
                                    parameters[count] = args[i];
                                    count++;
                                }
                                SendStartComponent(componentName, parameters);
                            }
                        }
                        else if (String.Equals(commandName, "Stop", StringComparison.InvariantCultureIgnoreCase))
                        {
                            componentName = args[1];
                            MOMTrace.WritetoTrace("CLI: Stop Component");
                            SendStopComponent(componentName);
                        }
                        else if (String.Equals(commandName, "Install", StringComparison.InvariantCultureIgnoreCase))
                        {
                            MOMTrace.WritetoTrace("CLI: Install");
                            // Exactly two arguments use args[1] as the install path; one argument,
                            // or more than two, fall back to InstallProxyPath.
                            if (args.Length == 2)
                            {
                                componentName = args[1];
                                SendInstall(componentName);
                            }
                            else
                            {
                                SendInstall();
                            }
                        }
                        else if (String.Equals(commandName, "Shutdown", StringComparison.InvariantCultureIgnoreCase))
                        {
                            MOMTrace.WritetoTrace("CLI: Shutdown");
                            SendShutdown();
                        }
                        else if (String.Equals(commandName, "LogOff", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // LogOff is handled exactly like Shutdown and queues the same ShutDown
                            // item.
                            MOMTrace.WritetoTrace("CLI: LoggOff");
                            SendShutdown();
                        }
                        else if (String.Equals(commandName, "StopAllCCCs", StringComparison.InvariantCultureIgnoreCase))
                        {
                            MOMTrace.WritetoTrace("CLI: StopAllCCCs");
                            SendStopAllCCCs();
                        }
                        else if (String.Equals(commandName, "FastUserSwitch", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // FastUserSwitch and Quiesce both queue an identical Quiesce item.
                            MOMTrace.WritetoTrace("CLI: FastUserSwitch");
                            SendQuiesce();
                        }
                        else if (String.Equals(commandName, "Quiesce", StringComparison.InvariantCultureIgnoreCase))
                        {
                            MOMTrace.WritetoTrace("CLI: Quiesce");
                            SendQuiesce();
                        }
                        else if (String.Equals(commandName, "Resume", StringComparison.InvariantCultureIgnoreCase))
                        {
                            MOMTrace.WritetoTrace("CLI: Resume");
                            SendResume();
                        }
                        else if (String.Equals(commandName, "ReStart", StringComparison.InvariantCultureIgnoreCase))
                        {
                            MOMTrace.WritetoTrace("CLI: ReStart");
                            SendReStart();
                        }
                        else if (String.Equals(commandName, "Dispose", StringComparison.InvariantCultureIgnoreCase))
                        {
                            MOMTrace.WritetoTrace("CLI: Dispose");
                            SendDispose();
                        }
                        else if (String.Equals(commandName, "Rebuild", StringComparison.InvariantCultureIgnoreCase))
                        {
                            MOMTrace.WritetoTrace("CLI: Rebuild");
                            SendRebuild();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessages.Exception(ex);
                MOMTrace.WritetoTrace("in Handling CLI Command - " + ex.Message, "Error");
            }
        }
        #endregion
        #region IMOMTest Members

        /// <summary>
        /// Uses the CLI command names shifted by one: message[0] must be "test", message[1] is the
        /// command and message[2] the component; here Install always uses the default path and
        /// Start takes no parameters, other senders are ignored, and exceptions are logged.
        /// </summary>
        public void ReceiveTestMessage(string[] message)
        {
            try
            {
                if (message != null)
                {
                    if (message.Length > 0)
                    {
                        string senderName = message[0];
                        if (String.Equals(senderName, "test", StringComparison.InvariantCultureIgnoreCase))
                        {
                            string commandName = message[1];
                            string componentName;
                            if (String.Equals(commandName, "Start", StringComparison.InvariantCultureIgnoreCase))
                            {
                                componentName = message[2];
                                MOMTrace.WritetoTrace("Test: Start Component");
                                SendStartComponent(componentName);
                            }
                            else if (String.Equals(commandName, "Stop", StringComparison.InvariantCultureIgnoreCase))
                            {
                                componentName = message[2];
                                MOMTrace.WritetoTrace("Test: Stop Component");
                                SendStopComponent(componentName);
                            }
                            else if (String.Equals(commandName, "Install", StringComparison.InvariantCultureIgnoreCase))
                            {
                                MOMTrace.WritetoTrace("Test: Install");
                                SendInstall();
                            }
                            else if (String.Equals(commandName, "Shutdown", StringComparison.InvariantCultureIgnoreCase))
                            {
                                MOMTrace.WritetoTrace("Test: Shutdown");
                                SendShutdown();
                            }
                            else if (String.Equals(commandName, "LogOff", StringComparison.InvariantCultureIgnoreCase))
                            {
                                MOMTrace.WritetoTrace("Test: LogOff");
                                SendShutdown();
                            }
                            else if (String.Equals(commandName, "StopAllCCCs", StringComparison.InvariantCultureIgnoreCase))
                            {
                                MOMTrace.WritetoTrace("Test: StopAllCCCs");
                                SendStopAllCCCs();
                            }
                            else if (String.Equals(commandName, "FastUserSwitch", StringComparison.InvariantCultureIgnoreCase))
                            {
                                MOMTrace.WritetoTrace("Test: FastUserSwitch");
                                SendQuiesce();
                            }
                            else if (String.Equals(commandName, "Quiesce", StringComparison.InvariantCultureIgnoreCase))
                            {
                                MOMTrace.WritetoTrace("Test: Quiesce");
                                SendQuiesce();
                            }
                            else if (String.Equals(commandName, "Resume", StringComparison.InvariantCultureIgnoreCase))
                            {
                                MOMTrace.WritetoTrace("Test: Resume");
                                SendResume();
                            }
                            else if (String.Equals(commandName, "ReStart", StringComparison.InvariantCultureIgnoreCase))
                            {
                                MOMTrace.WritetoTrace("Test: ReStart");
                                SendReStart();
                            }
                            else if (String.Equals(commandName, "Dispose", StringComparison.InvariantCultureIgnoreCase))
                            {
                                MOMTrace.WritetoTrace("Test: Dispose");
                                SendDispose();
                            }
                            else if (String.Equals(commandName, "Rebuild", StringComparison.InvariantCultureIgnoreCase))
                            {
                                MOMTrace.WritetoTrace("Test: Rebuild");
                                SendRebuild();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessages.Exception(ex);
                MOMTrace.WritetoTrace("in Receiving Test Message - " + ex.Message, "Error");
            }
        }
        #endregion
        #endregion


        #region Event and Queue management functions
        /// <summary>
        /// Copies the delegate to a local first so a handler unsubscribing on another thread
        /// between the null check and the call cannot cause a null invocation.
        /// </summary>
        internal void RaiseEventReceived()
        {
            MOMTrace.WritetoTrace("Raising a new event recieved");

            System.EventHandler listeners = this.EventReceived;
            if (listeners != null) listeners(this, EventArgs.Empty);
        }

        /// <summary>
        /// Appends at the back, so together with GetNextEvent popping from the front the queue is
        /// first-in first-out; Attach, Detach and every Send method use this.
        /// </summary>
        internal void PushEventBack(EventItem newEvent)
        {
            lock (QueueManager_.SyncRoot)
            {
                QueueManager_.PushBack(newEvent);
            }
        }

        /// <summary>
        /// Inserts at the front so the item is returned by the next GetNextEvent ahead of
        /// everything already queued.
        /// </summary>
        internal void PushEventFront(EventItem newEvent)
        {
            lock (QueueManager_.SyncRoot)
            {
                QueueManager_.PushFront(newEvent);
            }
        }

        /// <summary>
        /// Records whether the handlers are subscribed; without it two StartEventReceive calls
        /// would subscribe twice and queue every system event twice.
        /// </summary>
        private bool AreEventsHooked = false;
        private void HookUpSystemEventsHandlers()
        {
            if (AreEventsHooked == false)
            {
                MOMTrace.WritetoTrace("Hooking up System events");
                SystemEvents.SessionEnding += new SessionEndingEventHandler(SystemEvents_SessionEnding);
                // SessionSwitch is subscribed only on XP or higher, and UnHookSystemEventsHandlers
                // applies the same test so the removal matches what was added.
                if (OSVersion.IsXPOrHigher())
                {
                    SystemEvents.SessionSwitch += new SessionSwitchEventHandler(SystemEvents_SessionSwitch);
                }
                SystemEvents.PowerModeChanged += new PowerModeChangedEventHandler(SystemEvents_PowerModeChanged);
                AreEventsHooked = true;
            }
        }

        private void UnHookSystemEventsHandlers()
        {
            if (AreEventsHooked == true)
            {
                MOMTrace.WritetoTrace("Unhooking System events");
                // Removing a freshly created delegate works because delegate equality compares
                // target and method, so it matches the one added when hooking.
                SystemEvents.SessionEnding -= new SessionEndingEventHandler(SystemEvents_SessionEnding);
                if (OSVersion.IsXPOrHigher())
                {
                    SystemEvents.SessionSwitch -= new SessionSwitchEventHandler(SystemEvents_SessionSwitch);
                }
                SystemEvents.PowerModeChanged -= new PowerModeChangedEventHandler(SystemEvents_PowerModeChanged);
                AreEventsHooked = false;
            }
        }

        /// <summary>
        /// Only console disconnect and reconnect act: disconnect queues Quiesce, connect queues
        /// Resume, and other reasons such as SessionLock are only traced.
        /// </summary>
        private void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            MOMTrace.WritetoTrace("Received System Session Switch event, Reason: " + e.Reason.ToString());
            if (e.Reason == SessionSwitchReason.ConsoleDisconnect)
            {
                //quiesce is required
                MOMTrace.WritetoTrace("Sending Queisce Request");
                SendQuiesce();
            }
            else if (e.Reason == SessionSwitchReason.ConsoleConnect)
            {
                MOMTrace.WritetoTrace("Sending Resume Request");
                SendResume();
            }
        }

        /// <summary>
        /// Queues a shutdown for logoff or system shutdown; e.Cancel is never set, so this handler
        /// does not veto the session end.
        /// </summary>
        private void SystemEvents_SessionEnding(object sender, SessionEndingEventArgs e)
        {
            MOMTrace.WritetoTrace("Received System Session Ending event, Reason: " + e.Reason.ToString());
            if ((e.Reason == SessionEndReasons.Logoff) || (e.Reason == SessionEndReasons.SystemShutdown))
            {
                MOMTrace.WritetoTrace("Sending Shutdown Request");
                SendShutdown();
            }
        }

        /// <summary>
        /// Only a resume from suspend is acted on, queuing the same Resume item as a console
        /// reconnect; suspend and status changes are ignored.
        /// </summary>
        private void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            if (e.Mode == PowerModes.Resume)
            {
                MOMTrace.WritetoTrace("Received System Resume event");
                MOMTrace.WritetoTrace("Sending Resume Request");
                SendResume();
            }
        }

        /// <summary>
        /// Every Send method builds an item, calls PushEventBack, then RaiseEventReceived; pushing
        /// first ensures the item is already queued when listeners run. PID -1 marks items not tied
        /// to an attached process.
        /// </summary>
        private void SendStartComponent(String component_)
        {
            MOMTrace.WritetoTrace("Queue Start Component Message");
            EventItem e = new EventItem();
            e.CCCSender = null;
            e.Source = EventSource.CLI;
            e.Type = EventType.StartComponent;
            e.PID = -1;
            // CommandString carries the component name for start and stop requests.
            e.CommandString = component_;
            PushEventBack(e);
            RaiseEventReceived();
        }

        private void SendStartComponent(String component_, String[] args)
        {
            MOMTrace.WritetoTrace("Queue Start Component Message");
            EventItem e = new EventItem();
            e.CCCSender = null;
            e.Source = EventSource.CLI;
            e.Type = EventType.StartComponent;
            e.PID = -1;
            e.CommandString = component_;
            // The array reference is stored as given, not copied, so later changes to it by the
            // caller are visible to the consumer.
            e.Parameter = args;
            PushEventBack(e);
            RaiseEventReceived();
        }

        private void SendStopComponent(String component_)
        {
            MOMTrace.WritetoTrace("Queue Stop Component Message");
            EventItem e = new EventItem();
            e.CCCSender = null;
            e.Source = EventSource.CLI;
            e.Type = EventType.StopComponent;
            e.PID = -1;
            e.CommandString = component_;
            PushEventBack(e);
            RaiseEventReceived();
        }

        /// <summary>
        /// Uses the default InstallProxyPath; the overload below puts a caller-supplied path in the
        /// same CommandString field.
        /// </summary>
        private void SendInstall()
        {
            MOMTrace.WritetoTrace("Queue Install Message");
            EventItem e = new EventItem();
            e.CCCSender = null;
            e.Source = EventSource.CLI;
            e.Type = EventType.Install;
            e.PID = -1;
            e.CommandString = InstallProxyPath;
            PushEventBack(e);
            RaiseEventReceived();
        }

        private void SendInstall(string installProxyPath_)
        {
            MOMTrace.WritetoTrace("Queue Install Message");
            EventItem e = new EventItem();
            e.CCCSender = null;
            e.Source = EventSource.CLI;
            e.Type = EventType.Install;
            e.PID = -1;
            e.CommandString = installProxyPath_;
            PushEventBack(e);
            RaiseEventReceived();
        }

        /// <summary>
        /// From here on items are tagged EventSource.System even when they come from the CLI or
        /// test paths, whereas start, stop and install items are tagged CLI.
        /// </summary>
        private void SendShutdown()
        {
            MOMTrace.WritetoTrace("Queue Shutdown Message");
            EventItem e = new EventItem();
            e.CCCSender = null;
            e.Source = EventSource.System;
            e.Type = EventType.ShutDown;
            e.PID = -1;
            PushEventBack(e);
            RaiseEventReceived();
        }

        /// <summary>
        /// Carries only its type; CommandString and Parameter stay null.
        /// </summary>
        private void SendStopAllCCCs()
        {
            MOMTrace.WritetoTrace("Queue StopAllCCCs Message");
            EventItem e = new EventItem();
            e.CCCSender = null;
            e.Source = EventSource.System;
            e.Type = EventType.StopAllCCCs;
            e.PID = -1;
            PushEventBack(e);
            RaiseEventReceived();
        }

        /// <summary>
        /// Reached from the CLI, test messages and a console disconnect alike, so consumers cannot
        /// tell those origins apart from the item.
        /// </summary>
        private void SendQuiesce()
        {
            MOMTrace.WritetoTrace("Queue Quiesce Message");
            EventItem e = new EventItem();
            e.CCCSender = null;
            e.Source = EventSource.System;
            e.Type = EventType.Quiesce;
            e.PID = -1;
            PushEventBack(e);
            RaiseEventReceived();
        }

        /// <summary>
        /// Reached from the CLI, test messages, console reconnect and power resume; each produces
        /// an identical item.
        /// </summary>
        private void SendResume()
        {
            MOMTrace.WritetoTrace("Queue Resume Message");
            EventItem e = new EventItem();
            e.CCCSender = null;
            e.Source = EventSource.System;
            e.Type = EventType.Resume;
            e.PID = -1;
            PushEventBack(e);
            RaiseEventReceived();
        }

        /// <summary>
        /// Like the other System items it carries only its type, with no command text or
        /// parameters.
        /// </summary>
        private void SendReStart()
        {
            MOMTrace.WritetoTrace("Queue ReStart Message");
            EventItem e = new EventItem();
            e.CCCSender = null;
            e.Source = EventSource.System;
            e.Type = EventType.ReStart;
            e.PID = -1;
            PushEventBack(e);
            RaiseEventReceived();
        }

        /// <summary>
        /// Only queues a request; nothing in this class is disposed or unhooked by it.
        /// </summary>
        private void SendDispose()
        {
            MOMTrace.WritetoTrace("Queue Dispose Message");
            EventItem e = new EventItem();
            e.CCCSender = null;
            e.Source = EventSource.System;
            e.Type = EventType.Dispose;
            e.PID = -1;
            PushEventBack(e);
            RaiseEventReceived();
        }

        /// <summary>
        /// Carries only its type, like the other System items, so the consumer decides what a
        /// rebuild involves.
        /// </summary>
        private void SendRebuild()
        {
            MOMTrace.WritetoTrace("Queue Rebuild Message");
            EventItem e = new EventItem();
            e.CCCSender = null;
            e.Source = EventSource.System;
            e.Type = EventType.Rebuild;
            e.PID = -1;
            PushEventBack(e);
            RaiseEventReceived();
        }
        #endregion
    }
}
