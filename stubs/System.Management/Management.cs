// Stand-in for WMI (System.Management), which Mono does not implement: only the members that
// ePadManage calls. The PnP entities are the lines of the bus file named by EPAD_USB; a watcher
// polls that file and raises an event for each line that left or came.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.Management
{
    /// <summary>
    /// Both the query and the event watcher read their device lists from the one bus file through
    /// Bus, and both build device paths with PnPPath, so a path found by a query matches the
    /// Dependent of a later event for the same line.
    /// </summary>
    public class ConnectionOptions
    {
        public bool EnablePrivileges { get; set; }
    }

    public class ManagementScope
    {
        /// <summary>
        /// The path is ignored, unlike WMI, where the scope is bound to that namespace.
        /// </summary>
        public ManagementScope(string path)
        {
            Options = new ConnectionOptions();
        }

        public ConnectionOptions Options { get; private set; }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; private set; }
    }

    public class WqlEventQuery
    {
        public string EventClassName { get; set; }
        public TimeSpan WithinInterval { get; set; }
        public string Condition { get; set; }
    }

    public class PropertyData
    {
        public object Value { get; internal set; }
    }

    public class PropertyDataCollection
    {
        readonly Dictionary<string, PropertyData> m_props = new Dictionary<string, PropertyData>(StringComparer.OrdinalIgnoreCase);

        public PropertyData this[string propertyName]
        {
            get { return m_props[propertyName]; }
        }

        internal void Add(string name, object value)
        {
            m_props[name] = new PropertyData { Value = value };
        }
    }

    public class ManagementBaseObject
    {
        internal ManagementBaseObject()
        {
            Properties = new PropertyDataCollection();
        }

        public PropertyDataCollection Properties { get; private set; }
    }

    public class ManagementObject : ManagementBaseObject
    {
        readonly string m_path;

        internal ManagementObject(string path)
        {
            m_path = path;
        }

        /// <summary>The object's WMI path.</summary>
        public override string ToString()
        {
            return m_path;
        }

        /// <summary>Holds no WMI resources here.</summary>
        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        readonly List<ManagementObject> m_objects;

        internal ManagementObjectCollection(IEnumerable<ManagementObject> objects)
        {
            m_objects = objects.ToList();
        }

        public IEnumerator GetEnumerator()
        {
            return m_objects.GetEnumerator();
        }

        public void Dispose()
        {
            m_objects.Clear();
        }
    }

    public class ManagementObjectSearcher
    {
        readonly ObjectQuery m_query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            m_query = query;
        }

        /// <summary>Answers the bus's devices for a query on Win32_PnPEntity, else nothing.</summary>
        public ManagementObjectCollection Get()
        {
            // Only the class after FROM is read: a WHERE clause is ignored, unlike WMI, which
            // filters on it, and the objects returned carry no properties.
            Match m = Regex.Match(m_query.QueryString, @"\bfrom\s+(\w+)", RegexOptions.IgnoreCase);
            bool pnp = m.Success && m.Groups[1].Value.Equals("Win32_PnPEntity", StringComparison.OrdinalIgnoreCase);
            return new ManagementObjectCollection(pnp ? Bus.Devices().Select(d => new ManagementObject(Bus.PnPPath(d))) : Enumerable.Empty<ManagementObject>());
        }

        /// <summary>Holds no WMI resources here.</summary>
        public void Dispose()
        {
        }
    }

    public class EventArrivedEventArgs : EventArgs
    {
        internal EventArrivedEventArgs(ManagementBaseObject newEvent)
        {
            NewEvent = newEvent;
        }

        public ManagementBaseObject NewEvent { get; private set; }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    /// <summary>
    /// Polls the bus every WithinInterval on a background thread. For __InstanceDeletionEvent it
    /// raises EventArrived for each device that left, for __InstanceCreationEvent for each that
    /// came; TargetInstance is the Win32_USBControllerDevice whose Dependent is the device's path.
    /// </summary>
    public class ManagementEventWatcher : IDisposable
    {
        readonly WqlEventQuery m_query;
        volatile bool m_running;
        Thread m_thread;

        public ManagementEventWatcher(ManagementScope scope, WqlEventQuery query)
        {
            m_query = query;
        }

        public event EventArrivedEventHandler EventArrived;

        public void Start()
        {
            // Condition is never read, so a change in any line raises an event, unlike WMI, which
            // applies the WHERE condition of the query.
            if (m_query.EventClassName != "__InstanceDeletionEvent" && m_query.EventClassName != "__InstanceCreationEvent")
                throw new NotSupportedException("Event class " + m_query.EventClassName);
            List<string> before = Bus.Devices();
            m_running = true;
            m_thread = new Thread(() => Poll(before)) { IsBackground = true };
            m_thread.Start();
        }

        void Poll(List<string> before)
        {
            bool deletion = m_query.EventClassName == "__InstanceDeletionEvent";
            while (m_running)
            {
                Thread.Sleep(m_query.WithinInterval);
                if (!m_running)
                    break;
                List<string> now = Bus.Devices();
                List<string> changed = deletion ? before.Except(now).ToList() : now.Except(before).ToList();
                before = now;
                foreach (string device in changed)
                {
                    ManagementBaseObject target = new ManagementBaseObject();
                    target.Properties.Add("Dependent", Bus.PnPPath(device));
                    ManagementBaseObject ev = new ManagementBaseObject();
                    ev.Properties.Add("TargetInstance", target);
                    EventArrivedEventHandler handler = EventArrived;
                    if (m_running && handler != null)
                        handler(this, new EventArrivedEventArgs(ev));
                }
            }
        }

        public void Stop()
        {
            // This only clears the flag: the thread finishes its current sleep and then leaves
            // without raising anything more. WMI's Stop cancels the subscription before it
            // returns.
            m_running = false;
        }

        public void Dispose()
        {
            m_running = false;
        }
    }

    static class Bus
    {
        public static List<string> Devices()
        {
            string name = Environment.GetEnvironmentVariable("EPAD_USB");
            if (name == null || !File.Exists(name))
                return new List<string>();
            return File.ReadAllLines(name).Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        }

        /// <summary>\\MACHINE\root\cimv2:Win32_PnPEntity.DeviceID="USB\\VID_...", backslashes in the key doubled.</summary>
        public static string PnPPath(string deviceId)
        {
            return @"\\" + Environment.MachineName + @"\root\cimv2:Win32_PnPEntity.DeviceID=""" + deviceId.Replace(@"\", @"\\") + @"""";
        }
    }
}
