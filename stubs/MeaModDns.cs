// Stand-in for MeaMod.DNS.Multicast and MeaMod.DNS.Model, which no registry here serves. It keeps only the
// members the app calls and hands the multicast DNS work on to the Makaretu.Dns.Multicast package.
using System.Net;
using MeaMod.DNS.Model;
using Mk = Makaretu.Dns;

namespace MeaMod.DNS.Model
{
    public enum DnsType
    {
        A = 1,
        PTR = 12,
        TXT = 16,
        AAAA = 28,
        SRV = 33,
        ANY = 255
    }

    public class ResourceRecord
    {
        public string CanonicalName { get; init; }

        /// <summary>
        /// Only the canonical name, plus the port of an SRV record, is copied; the library's
        /// records also keep their name, type, TTL and other data, such as an SRV target.
        /// </summary>
        internal static ResourceRecord From(Mk.ResourceRecord record) => record is Mk.SRVRecord srv
            ? new SRVRecord { CanonicalName = srv.CanonicalName, Port = srv.Port }
            : new ResourceRecord { CanonicalName = record.CanonicalName };
    }

    public class SRVRecord : ResourceRecord
    {
        public ushort Port { get; init; }
    }

    public class Message
    {
        public List<ResourceRecord> Answers { get; init; }
        public List<ResourceRecord> AdditionalRecords { get; init; }
    }

    public class ServiceProfile
    {
        internal readonly Mk.ServiceProfile Profile;

        public ServiceProfile(string instanceName, string serviceName, ushort port, IEnumerable<IPAddress> ipAddresses)
        {
            Profile = new Mk.ServiceProfile(instanceName, serviceName, port, ipAddresses);
        }

        public string InstanceName => Profile.InstanceName.ToString();
    }
}

namespace MeaMod.DNS.Multicast
{
    public class MessageEventArgs : EventArgs
    {
        public Message Message { get; init; }
        public IPEndPoint RemoteEndPoint { get; init; }
    }

    public class MulticastService
    {
        internal readonly Mk.MulticastService Service;

        public MulticastService(Func<IEnumerable<System.Net.NetworkInformation.NetworkInterface>, IEnumerable<System.Net.NetworkInformation.NetworkInterface>> filter)
        {
            Service = new Mk.MulticastService(filter);
            // Subscribers get EventArgs.Empty, while the library's event carries the discovered
            // network interfaces in its arguments.
            Service.NetworkInterfaceDiscovered += (sender, _) => NetworkInterfaceDiscovered?.Invoke(this, EventArgs.Empty);
            Service.AnswerReceived += (_, e) => AnswerReceived?.Invoke(this, new MessageEventArgs
            {
                RemoteEndPoint = e.RemoteEndPoint,
                Message = new Message
                {
                    Answers = e.Message.Answers.Select(ResourceRecord.From).ToList(),
                    AdditionalRecords = e.Message.AdditionalRecords.Select(ResourceRecord.From).ToList()
                }
            });
        }

        public bool UseIpv6 { get => Service.UseIpv6; set => Service.UseIpv6 = value; }
        public bool IgnoreDuplicateMessages { get => Service.IgnoreDuplicateMessages; set => Service.IgnoreDuplicateMessages = value; }

        public event EventHandler NetworkInterfaceDiscovered;
        public event EventHandler<MessageEventArgs> AnswerReceived;

        public void SendQuery(string name, DnsType type = DnsType.ANY) =>
            Service.SendQuery(name, Mk.DnsClass.IN, (Mk.DnsType)type);

        public void Start() => Service.Start();
        public void Stop() => Service.Stop();
    }

    public class ServiceDiscovery : IDisposable
    {
        private readonly Mk.ServiceDiscovery _discovery;

        public ServiceDiscovery(MulticastService service)
        {
            _discovery = new Mk.ServiceDiscovery(service.Service);
        }

        public void Advertise(ServiceProfile profile) => _discovery.Advertise(profile.Profile);
        public void Unadvertise() => _discovery.Unadvertise();
        public void Dispose() => _discovery.Dispose();
    }
}
