/*
 * Reads printer status over SNMPv2c on UDP port 161 by hand-encoding GetNext requests with the BER
 * writer and checking each reply against the sent community and request id. Read first asks for
 * the object after 1.3.6.1.2.1.1.1 and requires it to be the .0 instance, then walks five subtrees
 * under the 1.3.6.1.2.1.43 root. It then joins the collected columns by their shared index suffix
 * into supplies with fill percentages, alert texts, page counters and a serial number. All
 * requests in one Read share a single connected socket and a 30-second overall deadline.
 */
using System.Formats.Asn1;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;

namespace InfraPilot;

internal sealed record PrinterSupply(string Id, string Name, int? Percent);
internal sealed record PrinterReading(string Model, string Serial, string Pages, PrinterSupply[] Supplies, string[] Alerts);
internal sealed record SnmpValue(string Oid, string Text, long? Number);

internal static class PrinterSnmp
{
    private const string Root = "1.3.6.1.2.1.43.";
    private static readonly Asn1Tag Next = new(TagClass.ContextSpecific, 1, true);
    private static readonly Asn1Tag Response = new(TagClass.ContextSpecific, 2, true);

    /// <summary>
    /// Builds a single GetNext message holding one variable binding whose value is NULL; error
    /// status and error index are both zero.
    /// </summary>
    internal static byte[] Packet(string community, string oid, int id)
    {
        AsnWriter w = new(AsnEncodingRules.BER);
        w.PushSequence();
        w.WriteInteger(1); // SNMPv2c
        w.WriteOctetString(Encoding.UTF8.GetBytes(community));
        w.PushSequence(Next);
        w.WriteInteger(id);
        w.WriteInteger(0);
        w.WriteInteger(0);
        w.PushSequence();
        w.PushSequence();
        w.WriteObjectIdentifier(oid);
        w.WriteNull();
        w.PopSequence();
        w.PopSequence();
        w.PopSequence(Next);
        w.PopSequence();
        return w.Encode();
    }
    /// <summary>
    /// Rejects replies whose version, community, request id, error status or error index differ
    /// from the request, so a stray or stale datagram fails instead of being taken as the answer.
    /// </summary>
    internal static SnmpValue Decode(byte[] packet, string community, int id)
    {
        AsnReader r = new(packet, AsnEncodingRules.BER);
        AsnReader m = r.ReadSequence();
        if (m.ReadInteger() != 1 || !m.ReadOctetString().SequenceEqual(Encoding.UTF8.GetBytes(community))) throw new InvalidDataException("SNMP: niezgodna odpowiedź");
        AsnReader rp = m.ReadSequence(Response);
        if (rp.ReadInteger() != id || rp.ReadInteger() != 0 || rp.ReadInteger() != 0) throw new InvalidDataException("SNMP: błąd odpowiedzi");
        AsnReader list = rp.ReadSequence();
        AsnReader bind = list.ReadSequence();
        string oid = bind.ReadObjectIdentifier();
        Asn1Tag tag = bind.PeekTag();
        // Universal INTEGER and the SNMP application types with tag values 1, 2, 3 and 6 are all
        // read as integers.
        bool number = tag.HasSameClassAndValue(Asn1Tag.Integer) || (tag.TagClass == TagClass.Application && tag.TagValue is 1 or 2 or 3 or 6);
        // Text always holds the decimal form; Number is null when the value does not fit in a
        // long.
        if (number) { BigInteger b = bind.ReadInteger(tag); return new SnmpValue(oid, b.ToString(), b >= long.MinValue && b <= long.MaxValue ? (long)b : null); }
        if (tag.HasSameClassAndValue(Asn1Tag.PrimitiveOctetString)) return new SnmpValue(oid, Encoding.UTF8.GetString(bind.ReadOctetString()).Trim('\0', ' '), null);
        // Any other value type yields empty text and no number.
        return new SnmpValue(oid, "", null);
    }
    /// <summary>
    /// Round-trips a hand-built reply carrying id 42 and the value 5 through Decode, and checks
    /// that Packet produces more than 20 bytes.
    /// </summary>
    internal static bool SelfTest()
    {
        AsnWriter w = new(AsnEncodingRules.BER);
        w.PushSequence(); w.WriteInteger(1); w.WriteOctetString(Encoding.ASCII.GetBytes("test")); w.PushSequence(Response); w.WriteInteger(42); w.WriteInteger(0); w.WriteInteger(0); w.PushSequence(); w.PushSequence(); w.WriteObjectIdentifier("1.3.6.1.2.1.43.11.1.1.9.1.1"); w.WriteInteger(5); w.PopSequence(); w.PopSequence(); w.PopSequence(Response); w.PopSequence();
        long? n = Decode(w.Encode(), "test", 42).Number;
        return n == 5 && Packet("test", "1.3.6.1.2.1.1.1", 42).Length > 20;
    }
    private static async Task<SnmpValue> GetNext(UdpClient udp, string community, string oid, CancellationToken ct)
    {
        // The random id lets Decode match the reply to this request; each exchange gets 1400 ms,
        // still bounded by the caller's token.
        int id = Random.Shared.Next(1, int.MaxValue); byte[] packet = Packet(community, oid, id);
        using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(ct); cts.CancelAfter(1400);
        await udp.SendAsync(packet, cts.Token);
        UdpReceiveResult r = await udp.ReceiveAsync(cts.Token);
        return Decode(r.Buffer, community, id);
    }
    /// <summary>
    /// Keys are the OID with the prefix cut off, so prefix ...43.11.1.1 and reply
    /// ...43.11.1.1.6.1.1 give key ".6.1.1".
    /// </summary>
    internal static async Task<Dictionary<string, SnmpValue>> Walk(UdpClient udp, string community, string prefix, int max, CancellationToken ct)
    {
        Dictionary<string, SnmpValue> result = new(); string oid = prefix; for (int i = 0; i < max; i++)
        {
            SnmpValue v = await GetNext(udp, community, oid, ct);
            // Stops when the reply leaves the subtree, does not advance, or repeats a key, which
            // ends loops on agents that return the same object; max caps the number of requests.
            if (!v.Oid.StartsWith(prefix + ".", StringComparison.Ordinal) || v.Oid == oid || result.ContainsKey(v.Oid[prefix.Length..])) break;
            result[v.Oid[prefix.Length..]] = v; oid = v.Oid;
        }
        return result;
    }

    /// <summary>
    /// Floors level over max; 30 of 120 gives 25, while a negative level, zero max or a level above
    /// max gives null.
    /// </summary>
    internal static int? Percent(long? level, long? max) => level >= 0 && max > 0 && level <= max ? (int)Math.Floor(100.0 * level.Value / max.Value) : null;
    internal static async Task<PrinterReading> Read(string host, string community, CancellationToken ct)
    {
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(ct); deadline.CancelAfter(TimeSpan.FromSeconds(30)); CancellationToken token = deadline.Token;
        using UdpClient udp = new(AddressFamily.InterNetwork); udp.Connect(IPAddress.Parse(host), 161);
        SnmpValue description = await GetNext(udp, community, "1.3.6.1.2.1.1.1", token);
        if (description.Oid != "1.3.6.1.2.1.1.1.0") throw new InvalidDataException("Brak sysDescr");
        var supplies = await Walk(udp, community, Root + "11.1.1", 200, token);
        var alerts = await Walk(udp, community, Root + "18.1.1", 120, token);
        var serial = await Walk(udp, community, Root + "5.1.1.17", 4, token);
        var pages = await Walk(udp, community, Root + "10.2.1.4", 8, token);
        var units = await Walk(udp, community, Root + "10.2.1.3", 8, token);
        long? V(string col, string suffix) => supplies.TryGetValue("." + col + suffix, out SnmpValue v) ? v.Number : null;
        List<PrinterSupply> supplyItems = [];
        // For key ".6.1.1" the suffix is ".1.1", so the percent uses ".9.1.1" over ".8.1.1";
        // entries whose ".4" column reads 4 are skipped.
        foreach (var x in supplies.Where(x => x.Key.StartsWith(".6.", StringComparison.Ordinal))) { string suffix = x.Key[2..]; if (V("4", suffix) != 4) supplyItems.Add(new(suffix, x.Value.Text, Percent(V("9", suffix), V("8", suffix)))); }
        List<string> alertTexts = [];
        // Only column-2 severities 3 and 4 are kept; text comes from column 8, else "Kod" plus the
        // column-7 value or "?".
        foreach (var x in alerts.Where(x => x.Key.StartsWith(".2.", StringComparison.Ordinal) && x.Value.Number is 3 or 4)) { string suffix = x.Key[2..]; string text = alerts.TryGetValue(".8" + suffix, out SnmpValue d) ? d.Text : "Kod " + (alerts.TryGetValue(".7" + suffix, out SnmpValue n) ? n.Text : "?"); alertTexts.Add((x.Value.Number == 3 ? "Krytyczny: " : "Ostrzeżenie: ") + text); }
        // Only counters whose column-3 entry with the same key reads 7 are listed.
        string pagesText = string.Join(", ", pages.Where(x => units.TryGetValue(x.Key, out SnmpValue u) && u.Number == 7).Select(x => x.Value.Text));
        return new(description.Text, serial.Values.FirstOrDefault()?.Text ?? "", pagesText, supplyItems.ToArray(), alertTexts.Distinct().ToArray());
    }
}
