using System;
using System.Collections.Generic;
using System.Management;
using logmanager;

namespace wmilb
{
    /// <summary>
    /// Keeps one WMI watcher per identifier. Start watchers are created stopped and need
    /// StartWatcher, while stop watchers start as soon as they are created.
    /// </summary>
    public class WmiEventWatcher
    {
        // Define a custom event handler delegate with process id .
        public delegate void ProcessEventHandler(object sender, ProcessEventArgs e);

        // Define a custom event handler class with process name , process id and identifier.
        public class ProcessEventArgs : EventArgs
        {
            public string ProcessName { get; }
            public string Identifier { get; }
            public int ProcessID { get; }

            public ProcessEventArgs(string processName, string identifier, int processId)
            {
                ProcessName = processName;
                Identifier = identifier;
                ProcessID = processId;
            }


        }

        // Dictionary to keep track of watchers, where the key is the identifier and the value is the ManagementEventWatcher instance.
        private Dictionary<string, ManagementEventWatcher> watchers = new Dictionary<string, ManagementEventWatcher>();

        // Escapes a value for use inside a quoted WQL string literal.
        private static string EscapeWql(string value)
        {
            // Backslashes are doubled before quotes are escaped, so the backslash added in front
            // of a quote is not doubled again. For example, O'Brien becomes O\'Brien. A null value
            // returns null.
            return value?.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        // Method to create a new process start watcher with a specified identifier and event handler.
        public void CreateProcessStartedWatcher(string identifier, string processName, ProcessEventHandler eventHandler)
        {
            // Check if a watcher with the specified identifier already exists.
            if (watchers.ContainsKey(identifier))
            {
                // A duplicate identifier throws here, while CreateProcessStoppedWatcher logs it
                // and returns false.
                throw new ArgumentException($"A watcher with the identifier '{identifier}' already exists.");
            }

            // Create a WMI query to watch for process start events.
            WqlEventQuery query = new WqlEventQuery("SELECT * FROM Win32_ProcessStartTrace WHERE ProcessName = '" + EscapeWql(processName) + "'");
            // The watcher is registered but not started. Events arrive only after StartWatcher is
            // called with this identifier.
            ManagementEventWatcher watcher = new ManagementEventWatcher(query);

            // Subscribe to the EventArrived event with a lambda function.
            watcher.EventArrived += (sender, e) =>
            {
                string eventProcessName = e.NewEvent.Properties["ProcessName"].Value.ToString();
                int eventProcessId = Convert.ToInt32(e.NewEvent.Properties["ProcessID"].Value);

                // Invoke the custom event handler with the relevant information.
                var args = new ProcessEventArgs(eventProcessName, identifier, eventProcessId);
                // The handler runs on the thread that raises EventArrived, not on the thread that
                // created the watcher.
                eventHandler?.Invoke(this, args);
            };

            // Add the watcher to the dictionary with the specified identifier.
            watchers.Add(identifier, watcher);
        }

        // Method to create and start a new process stopped watcher with a specified identifier and event handler.
        public bool CreateProcessStoppedWatcher(string identifier, string processName, bool partial, ProcessEventHandler eventHandler)
        {
            try
            {
                // Check if a watcher with the specified identifier already exists.
                if (watchers.ContainsKey(identifier))
                {
                    Logfunctions.Service_Log("DEBUG", $"A watcher with the identifier '{identifier}' already exists.", ConsoleColor.White);
                    return false;
                }

                // Create a WMI query to watch for process stop events.
                string _Condition = $"= '{EscapeWql(processName)}'";
                if (partial)
                {
                    // Partial mode matches names that begin with processName. For example, "note"
                    // matches "notepad.exe".
                    _Condition = $"LIKE '{EscapeWql(processName)}%'";
                }
                // WITHIN 1 makes WMI poll for deleted Win32_Process instances once a second. A
                // process that starts and exits inside one interval may not be reported.
                string _SQL = $"SELECT * FROM __InstanceDeletionEvent WITHIN 1 WHERE TargetInstance ISA 'Win32_Process' AND TargetInstance.Name {_Condition}";
                Logfunctions.Service_Log("DEBUG", $"CreateProcessStoppedWatcher WMI Query: [{_SQL}]", ConsoleColor.White);
                WqlEventQuery query = new WqlEventQuery(_SQL);
                ManagementEventWatcher watcher = new ManagementEventWatcher(query);

                // Subscribe to the EventArrived event with a lambda function.
                watcher.EventArrived += (sender, e) =>
                {
                    // TargetInstance holds the Win32_Process object as it was just before the
                    // process ended.
                    string eventProcessName = ((ManagementBaseObject)e.NewEvent["TargetInstance"])["Name"].ToString();
                    int eventProcessId = Convert.ToInt32(((ManagementBaseObject)e.NewEvent["TargetInstance"])["ProcessID"]);

                    // Invoke the custom event handler with the relevant information.
                    var args = new ProcessEventArgs(eventProcessName, identifier, eventProcessId);
                    eventHandler?.Invoke(this, args);
                };

                // The watcher is added to the dictionary with the specified identifier once it has
                // started, so a watcher that failed to start does not block the identifier.
                watcher.Start();
                watchers.Add(identifier, watcher);

                return true;
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", $"Error in CreateProcessStoppedWatcher: {ex.Message}", ConsoleColor.White);
                return false;
            }
        }

        // Method to start a watcher for a given identifier.
        public bool StartWatcher(string identifier)
        {
            try
            {
                // Find the watcher for the specified identifier in the dictionary.
                if (watchers.TryGetValue(identifier, out var watcher))
                {
                    watcher.Start();
                    return true;
                }
                else
                {
                    Logfunctions.Service_Log("INFO", $"StartWatcher: No watcher found with the identifier '{identifier}'.", ConsoleColor.White);             
                }

                return false;
            }
            catch (Exception e)
            {
                Logfunctions.Service_Log("ERROR", $"Error in StartWatcher: {e.Message}", ConsoleColor.White);
                return false;
            }
        }

        // Method to stop a watcher for a given identifier.
        public bool StopWatcher(string identifier)
        {
            // A stopped watcher stays in the dictionary. It can be started again with
            // StartWatcher, and its identifier cannot be reused.
            try
            {
                // Find the watcher for the specified identifier in the dictionary.
                if (watchers.TryGetValue(identifier, out var watcher))
                {
                    // Stop the watcher.
                    watcher.Stop();
                    return true;
                }
                else
                {
                    Logfunctions.Service_Log("INFO", $"StopWatcher: No watcher found with the identifier '{identifier}'.", ConsoleColor.White);
                }

                return false;
            }
            catch (Exception e)
            {
                Logfunctions.Log("ERROR", $"Error in StopWatcher: {e.Message}", ConsoleColor.White);
                return false;
            }
        }

    }

}
