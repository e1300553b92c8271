using System.Net;
using System.Net.Sockets;

namespace BoxCar.Engine.Windows.HyperV;

/// <summary>
/// An EndPoint over address family 34 (AF_HYPERV), the raw hvsock transport.
///
/// Addressing:
///   - VmId is the GUID of the VM.
///   - ServiceId is the service on that VM.
///   - ServiceIdForVsockPort(port) derives a ServiceId from a VSOCK port:
///     "<port hex>-facb-11e6-bd58-64006a7986d3".
/// </summary>
public sealed class HyperVEndPoint : EndPoint
{
    public const AddressFamily AfHyperV = (AddressFamily)34;
    /// <summary>
    /// The Icmp value is 1, the raw protocol number hvsock uses; it does not mean ICMP here.
    /// </summary>
    public const ProtocolType RawProtocol = ProtocolType.Icmp;
    /// <summary>
    /// 36 bytes: 2 for family, 2 reserved, then two 16-byte GUIDs at 4 and 20.
    /// </summary>
    private const int AddressLength = 36;

    public HyperVEndPoint(Guid vmId, Guid serviceId)
    {
        VmId = vmId;
        ServiceId = serviceId;
    }

    public Guid VmId { get; }

    public Guid ServiceId { get; }

    /// <summary>
    /// The service GUID for a given VSOCK port.
    /// </summary>
    public static Guid ServiceIdForVsockPort(uint port)
        => new($"{port:x8}-facb-11e6-bd58-64006a7986d3");

    public override AddressFamily AddressFamily => AfHyperV;

    public override SocketAddress Serialize()
    {
        // SOCKADDR_HV: family and reserved field, then the VM id at 4 and the service id at 20.
        var address = new SocketAddress(AfHyperV, AddressLength);
        WriteGuid(address, 4, VmId);
        WriteGuid(address, 20, ServiceId);
        return address;
    }

    private static void WriteGuid(SocketAddress address, int offset, Guid guid)
    {
        Span<byte> bytes = stackalloc byte[16];
        // TryWriteBytes writes the little-endian Guid layout that the new Guid(span) in Create
        // reads back.
        guid.TryWriteBytes(bytes);
        for (int i = 0; i < 16; i++)
            address[offset + i] = bytes[i];
    }

    public override EndPoint Create(SocketAddress socketAddress)
    {
        Span<byte> vm = stackalloc byte[16];
        Span<byte> service = stackalloc byte[16];
        for (int i = 0; i < 16; i++)
        {
            // Assumes the 36-byte layout; a shorter address throws.
            vm[i] = socketAddress[4 + i];
            service[i] = socketAddress[20 + i];
        }
        return new HyperVEndPoint(new Guid(vm), new Guid(service));
    }

    public override string ToString() => $"hvsock://{VmId}/{ServiceId}";
}
