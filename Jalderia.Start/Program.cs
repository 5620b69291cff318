using System;
using System.Configuration;
using System.Linq;

using Jalderia.Common;

namespace Jalderia.Start
{
    /// <summary>
    /// Starts the components of this computer that the app config names, publishes their manager at the
    /// local computer's Remoting address, prints each logged event, and stops them when standard input ends.
    /// The first argument, if any, names the local computer.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var settings = ConfigurationManager.AppSettings;
            var properties = settings.AllKeys.ToDictionary(key => key, key => settings[key]);
            if (args.Length > 0)
            {
                properties["LocalComputer"] = args[0];
            }

            var manager = new JalderiaComponentManager();
            JalderiaInfrastructure.LocalComponentManager = manager;
            manager.Load(properties["Components"]);
            ((IJalderiaEventManager)manager.GetComponent(JalderiaComponentFlag.EventJournal)).Logged += Print;

            try
            {
                manager.Start(properties);
                manager.Publish();
                Console.WriteLine("started; end standard input (Ctrl+D) to stop");

                while (Console.In.ReadLine() != null)
                {
                }
            }
            finally
            {
                manager.Stop();
            }

            return 0;
        }

        private static void Print(JalderiaEventInfo eventInfo)
        {
            Console.WriteLine("{0:HH:mm:ss} {1,-8} {2} {3}: {4}",
                eventInfo.timeStamp.ToLocalTime(), eventInfo.severity, (JalderiaEventId)eventInfo.eventId, eventInfo.policyName,
                string.Join(", ", eventInfo.parameters ?? new object[0]));
        }
    }
}
