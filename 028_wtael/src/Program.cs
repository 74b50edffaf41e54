/*
 * Writes one entry to the Windows Application event log from four command-line switches. Main
 * rejects fewer than four arguments with a usage message. ParseArgs then fills the shared
 * argsTable with source, message, type and id, stopping at the first bad switch with a negative
 * code. An unregistered source is created under the Application log before the entry is written.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;

namespace wtael
{
    class Program
    {
        /// <summary>
        /// Filled by ParseArgs and read by Main; type and id are stored boxed, so Main's casts must
        /// unbox to exactly EventLogEntryType and int.
        /// </summary>
        private static Hashtable argsTable;

        static void Main(string[] args)
        {
            try
            {
                if (args.Length < 4)
                {
                    Usage();
                    return;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception caught: " + e.Message);
            }

            // Hashtable.Add throws on a repeated key, so a zero return with at least four
            // arguments means each of the four switches appeared exactly once, and every lookup
            // below finds its key.
            if (ParseArgs(args) < 0)
                return;

            if (!EventLog.SourceExists((string)argsTable["source"]))
                EventLog.CreateEventSource((string)argsTable["source"], "Application");

            EventLog.WriteEntry(
                (string)argsTable["source"],
                (string)argsTable["message"],
                (EventLogEntryType)argsTable["type"],
                (int)argsTable["id"]);
        }

        private static void Usage()
        {
            // Shows the executable's actual file name, so the usage line stays correct if the
            // program is renamed.
            string processName = Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);
            Console.WriteLine("Usage: " + processName + " -s<Source> -m<Message> -t<Type> -i<Id>");
            Console.WriteLine("                 <Source>: The source of the event (e.g. MyApp, or \"My App\")");
            Console.WriteLine("                 <Message>: The event message (e.g. Error, or \"File not found\")");
            Console.WriteLine("                 <Type>: The type of the event (Error, Information, or Warning)");
            Console.WriteLine("                 <Id>: The id of the event (e.g. 100)");
        }

        private static int ParseArgs(string[] args)
        {
            argsTable = new Hashtable();

            for (int i = 0; i < args.Length; ++i)
            {
                if (args[i].StartsWith("-s"))
                    argsTable.Add("source", args[i].Substring(2));
                else if (args[i].StartsWith("-m"))
                    argsTable.Add("message", args[i].Substring(2));
                else if (args[i].StartsWith("-t"))
                {
                    EventLogEntryType type = EventLogEntryType.Error;
                    // For example "-twarning" gives "warning", which the case-insensitive
                    // comparisons map to Warning.
                    string typeString = args[i].Replace("-t", "");

                    if (String.Compare(typeString, "Error", true) == 0)
                        type = EventLogEntryType.Error;
                    else if (String.Compare(typeString, "Information", true) == 0)
                        type = EventLogEntryType.Information;
                    else if (String.Compare(typeString, "Warning", true) == 0)
                        type = EventLogEntryType.Warning;
                    else
                    {
                        Console.WriteLine("Invalid type: " + typeString);
                        return -1;
                    }

                    argsTable.Add("type", type);
                }
                else if (args[i].StartsWith("-i"))
                {
                    int id;
                    string idString = args[i].Replace("-i", "");
                    // "-i100" stores 100; a non-numeric or out-of-range value such as "-iabc" ends
                    // parsing with -3.
                    if (!Int32.TryParse(idString, out id))
                    {
                        Console.WriteLine("Invalid id: " + idString);
                        return -3;
                    }
                    argsTable.Add("id", id);
                }
                else
                {
                    // The codes are -1 for a bad type, -2 for an unknown switch and -3 for a bad
                    // id; Main only checks whether the result is negative.
                    Console.WriteLine("Invalid argument: " + args[i]);
                    return -2;
                }
            }

            return 0;
        }
    }
}
