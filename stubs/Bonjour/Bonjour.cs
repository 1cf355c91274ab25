// Stand-in for the Bonjour service and its COM interop (not available here).
// A folder of files stands in for the network's service registry: Register writes an entry,
// Browse looks at the folder every second, Resolve reads an entry, QueryRecord asks the system
// resolver. The folder is the setting BONJOUR_STUB_DIR (default: "udtalk-bonjour" in the temp folder).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Bonjour
{
    [Flags]
    public enum DNSSDFlags { kDNSSDFlagsNone = 0, kDNSSDFlagsMoreComing = 1, kDNSSDFlagsAdd = 2 }
    public enum DNSSDRRType { kDNSSDType_A = 1 }
    public enum DNSSDRRClass { kDNSSDClass_IN = 1 }
    public enum DNSSDError { kDNSSDError_NoError = 0, kDNSSDError_Unknown = -65537, kDNSSDError_NoSuchName = -65538 }

    public class TXTRecord { }

    public delegate void ServiceFoundHandler(DNSSDService service, DNSSDFlags flags, uint ifIndex, string serviceName, string regType, string domain);
    public delegate void ServiceResolvedHandler(DNSSDService service, DNSSDFlags flags, uint ifIndex, string fullName, string hostName, ushort port, TXTRecord txtRecord);
    public delegate void QueryRecordAnsweredHandler(DNSSDService service, DNSSDFlags flags, uint ifIndex, string fullName, DNSSDRRType rrtype, DNSSDRRClass rrclass, object rdata, uint ttl);
    public delegate void OperationFailedHandler(DNSSDService service, DNSSDError error);

    public class DNSSDEventManager
    {
        public event ServiceFoundHandler ServiceFound;
        public event ServiceFoundHandler ServiceLost;
        public event ServiceResolvedHandler ServiceResolved;
        public event QueryRecordAnsweredHandler QueryRecordAnswered;
        public event OperationFailedHandler OperationFailed;

        internal void Found(DNSSDService s, string name, string type, string domain, bool found)
        {
            var handler = found ? ServiceFound : ServiceLost;
            handler?.Invoke(s, found ? DNSSDFlags.kDNSSDFlagsAdd : DNSSDFlags.kDNSSDFlagsNone, 0, name, type, domain);
        }
        /// <summary>
        /// In this stub every resolve gives an empty TXTRecord and interface index 0, unlike
        /// Bonjour, which returns the TXT data registered with the service.
        /// </summary>
        internal void Resolved(DNSSDService s, string fullName, string host, ushort port) => ServiceResolved?.Invoke(s, 0, 0, fullName, host, port, new TXTRecord());
        internal void Answered(DNSSDService s, string fullName, byte[] rdata) => QueryRecordAnswered?.Invoke(s, 0, 0, fullName, DNSSDRRType.kDNSSDType_A, DNSSDRRClass.kDNSSDClass_IN, rdata, 120);
        internal void Failed(DNSSDService s, DNSSDError error) => OperationFailed?.Invoke(s, error);
    }

    public class DNSSDService
    {
        public static string Folder => Environment.GetEnvironmentVariable("BONJOUR_STUB_DIR") ?? Path.Combine(Path.GetTempPath(), "udtalk-bonjour");

        private Timer browseTimer;
        private string registeredFile;

        private static string EntryFile(string name, string regtype) => Path.Combine(Folder, Uri.EscapeDataString(name) + "." + regtype);

        private static void Later(Action action) => ThreadPool.QueueUserWorkItem(_ => action());

        /// <summary>
        /// In this stub the TXT record is ignored and never stored, unlike Bonjour, which publishes
        /// it with the service so that resolving returns it.
        /// </summary>
        public DNSSDService Register(DNSSDFlags flags, uint ifIndex, string name, string regtype, string domain, string host, ushort port, TXTRecord txtRecord, DNSSDEventManager eventManager)
        {
            Directory.CreateDirectory(Folder);
            var op = new DNSSDService { registeredFile = EntryFile(name, regtype) };
            File.WriteAllLines(op.registeredFile, new[] { name, host, port.ToString(), string.IsNullOrEmpty(domain) ? "local." : domain });
            return op;
        }

        public DNSSDService Browse(DNSSDFlags flags, uint ifIndex, string regtype, string domain, DNSSDEventManager eventManager)
        {
            var op = new DNSSDService();
            var known = new Dictionary<string, string[]>();
            op.browseTimer = new Timer(_ =>
            {
                lock (known)
                {
                    var now = Directory.Exists(Folder)
                        ? Directory.GetFiles(Folder, "*." + regtype).Select(ReadEntry).Where(e => e != null).ToDictionary(e => e[0])
                        : new Dictionary<string, string[]>();
                    foreach (var gone in known.Keys.Except(now.Keys).ToList())
                    {
                        eventManager.Found(op, gone, regtype, known[gone][3], false);
                        known.Remove(gone);
                    }
                    foreach (var added in now.Keys.Except(known.Keys).ToList())
                    {
                        known[added] = now[added];
                        eventManager.Found(op, added, regtype, now[added][3], true);
                    }
                }
            }, null, 0, 1000);
            return op;
        }

        public DNSSDService Resolve(DNSSDFlags flags, uint ifIndex, string serviceName, string regtype, string domain, DNSSDEventManager eventManager)
        {
            var op = new DNSSDService();
            Later(() =>
            {
                var entry = ReadEntry(EntryFile(serviceName, regtype));
                if (entry == null) { eventManager.Failed(op, DNSSDError.kDNSSDError_NoSuchName); return; }
                eventManager.Resolved(op, serviceName + "." + regtype + "." + entry[3], entry[1], ushort.Parse(entry[2]));
            });
            return op;
        }

        /// <summary>
        /// In this stub rrtype and rrclass are ignored and the answer is always the first IPv4
        /// address from the system resolver, sent as an A record with a fixed TTL of 120. Bonjour,
        /// unlike this stub, queries the record type that was asked for.
        /// </summary>
        public DNSSDService QueryRecord(DNSSDFlags flags, uint ifIndex, string fullname, DNSSDRRType rrtype, DNSSDRRClass rrclass, DNSSDEventManager eventManager)
        {
            var op = new DNSSDService();
            Later(() =>
            {
                IPAddress address;
                try { address = Dns.GetHostAddresses(fullname).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork); }
                catch (SocketException) { address = null; }
                if (address == null) { eventManager.Failed(op, DNSSDError.kDNSSDError_NoSuchName); return; }
                eventManager.Answered(op, fullname, address.GetAddressBytes());
            });
            return op;
        }

        public void Stop()
        {
            browseTimer?.Dispose();
            browseTimer = null;
            if (registeredFile != null) { File.Delete(registeredFile); registeredFile = null; }
        }

        private static string[] ReadEntry(string path)
        {
            try
            {
                var lines = File.ReadAllLines(path);
                return lines.Length >= 4 ? lines : null;
            }
            catch (IOException) { return null; }
        }
    }
}
