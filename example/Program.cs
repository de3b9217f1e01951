/*
 * A command-line driver for the library. "publish" builds an mDNSPublisher from a name, a type, a
 * port and key=value records, publishes it, and then edits its records from standard input.
 * "browse" starts a BonjourResolver on the given types and prints the merged service list whenever
 * it changes. Record parses key=value text both from the command line and from input lines. Any
 * other arguments print usage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MDNSServices.Example {
    /// <summary>
    /// Publishes a service, or browses service types, as a caller of the library does.
    /// </summary>
    internal static class Program {
        private static void Main(string[] args) {
            // Every argument after the fourth is a record. int.Parse throws a FormatException when
            // PORT is not a number.
            if (args.Length >= 4 && args[0] == "publish") {
                Publish(args[1], args[2], int.Parse(args[3]), args.Skip(4));
            }
            else if (args.Length >= 2 && args[0] == "browse") {
                // Each argument after "browse" is taken as a type, so at least one type is
                // required.
                Browse(args.Skip(1).ToList());
            }
            else {
                Console.WriteLine("usage: publish NAME TYPE PORT [key=value ...]   (NAME - takes TYPE as an mZalrevelDNSTypes member)");
                Console.WriteLine("       browse TYPE ...");
            }
        }

        /// <summary>
        /// Splits "key=value" at the first '='; a bare key gets a null value.
        /// </summary>
        private static string[] Record(string text) {
            // A count of 2 splits only at the first '='. For example, "a=b=c" gives ["a", "b=c"]
            // and "flag" gives ["flag"], which Record returns as a null value.
            string[] pair = text.Split(new[] { '=' }, 2);
            return new[] { pair[0], pair.Length > 1 ? pair[1] : null };
        }

        /// <summary>
        /// Then reads lines: "key=value" sets a record, "-key" deletes one, an empty line unpublishes.
        /// </summary>
        private static void Publish(string name, string type, int port, IEnumerable<string> records) {
            // ToDictionary throws an ArgumentException on a repeated key, as in "a=1 a=2".
            Dictionary<string, string> textRecord = records.Select(Record).ToDictionary(pair => pair[0], pair => pair[1]);
            // When NAME is "-", TYPE must be the name of a mZalrevelDNSTypes member, or Enum.Parse
            // throws an ArgumentException.
            mDNSPublisher publisher = name == "-"
                ? new mDNSPublisher((mZalrevelDNSTypes)Enum.Parse(typeof(mZalrevelDNSTypes), type), textRecord, port)
                : new mDNSPublisher(name, type, textRecord, port);
            // The handler is attached before Publish is called, so any reply that Publish leads to
            // reaches it.
            publisher.PublishReply += ok => Console.WriteLine("published " + publisher.Id + ": " + ok);
            publisher.Publish();

            string line;
            // ReadLine returns null at end of input, so IsNullOrEmpty ends the loop on an empty
            // line and on end of input alike.
            while (!string.IsNullOrEmpty(line = Console.ReadLine())) {
                // A leading '-' always means delete, so "-a" removes key "a". A key that itself
                // starts with '-' cannot be set from this loop.
                if (line.StartsWith("-")) {
                    publisher.DeleteRecord(line.Substring(1));
                }
                else {
                    string[] pair = Record(line);
                    publisher.SetRecord(pair[0], pair[1]);
                }
            }

            publisher.UnPublish();
        }

        /// <summary>
        /// Prints the whole merged list on every update, until an empty line is read.
        /// </summary>
        private static void Browse(List<string> types) {
            BonjourResolver resolver = new BonjourResolver(types);
            resolver.LogEvent += Console.WriteLine;
            // Both runs of the handler lock the same object, so lists printed for updates arriving
            // close together do not interleave.
            resolver.ListUpdated += () => {
                lock (resolver) {
                    Console.WriteLine("-- services:");
                    foreach (MDNSServiceItem item in resolver.GetServiceList().Values) {
                        Console.WriteLine(item.FullName + " " + item.HostName + ":" + item.Port + " [" + string.Join(" ", Txt(item.TxtRecord)) + "] " + string.Join(", ", item.Addresses));
                    }
                }
            };
            resolver.Connect();
            // The first line read, of any content, ends browsing.
            Console.ReadLine();
            resolver.Disconnect();
        }

        private static IEnumerable<string> Txt(byte[] txtRecord) {
            for (int i = 0; i < txtRecord.Length; i += txtRecord[i] + 1) {
                // Zero-length entries are skipped. For example, the single byte "\0" yields
                // nothing.
                if (txtRecord[i] > 0) {
                    yield return Encoding.UTF8.GetString(txtRecord, i + 1, txtRecord[i]);
                }
            }
        }
    }
}
