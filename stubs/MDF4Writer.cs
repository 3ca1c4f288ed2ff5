// Stands in for the MDF4Writer COM server, which needs Windows COM: it writes the ASAM MDF 4.10 file itself.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MDF4Writer;

public class MDF4Writer
{
    record Channel(string Name, string Comment, int Type, int DataType, int Bits, string Unit, double Factor, double Offset, int HasNoValues, double NoValue)
    {
        public int ByteOffset, InvalBit;
    }

    record Group(string Name)
    {
        public List<Channel> Channels = new();
        public MemoryStream Data = new();
        public byte[] Record;
        public int DataBytes;
        public long Dg, Cg;
    }

    List<Group> groups = new();
    BinaryWriter w;

    public string strPathName;

    // block header and links at the next 8-byte boundary; the caller writes the data
    long Block(string id, long dataLength, params long[] links)
    {
        w.Seek(0, SeekOrigin.End);
        w.Write(new byte[-w.BaseStream.Position & 7]);
        var at = w.BaseStream.Position;
        w.Write(Encoding.ASCII.GetBytes("##" + id + "\0\0\0\0"));
        w.Write(24 + 8 * links.Length + dataLength);
        w.Write((long)links.Length);
        foreach (var link in links)
            w.Write(link);
        return at;
    }

    long Text(string id, string text)
    {
        if (text == null)
            return 0;
        var bytes = Encoding.UTF8.GetBytes(text + "\0");
        var at = Block(id, bytes.Length);
        w.Write(bytes);
        return at;
    }

    void Patch(long at, long value)
    {
        w.BaseStream.Position = at;
        w.Write(value);
    }

    public void CreateMDF4(string toolName, string toolVendor, string toolVersion, string comment, int version)
    {
        w = new BinaryWriter(File.Create(strPathName));
        w.Write(Encoding.ASCII.GetBytes($"MDF     {$"{version / 100}.{version % 100:00}",-8}{toolName,-8}".Substring(0, 24)));
        w.Write(new byte[4]);
        w.Write((short)version);
        w.Write(new byte[34]);
        var now = (DateTime.UtcNow - DateTime.UnixEpoch).Ticks * 100;
        Block("HD", 32, 0, 0, 0, 0, 0, 0);
        w.Write(now);
        w.Write(new byte[24]);
        var md = Text("MD", $"<FHcomment><TX>{comment}</TX><tool_id>{toolName}</tool_id><tool_vendor>{toolVendor}</tool_vendor><tool_version>{toolVersion}</tool_version></FHcomment>");
        var fh = Block("FH", 16, 0, md);
        w.Write(now);
        w.Write(new byte[8]);
        // HD fh_first
        Patch(96, fh);
    }

    public void AddGroup(string name, int numberOfRecords, out int group)
    {
        AddGroup64(name, numberOfRecords, out group);
    }

    public void AddGroup64(string name, long numberOfRecords, out int group)
    {
        groups.Add(new Group(name));
        group = groups.Count - 1;
    }

    int Add(int group, Channel channel)
    {
        groups[group].Channels.Add(channel);
        return groups[group].Channels.Count - 1;
    }

    // virtual time: record index * factor + offset
    public void AddTimeInfo(int group, string name, string unit, double factor, double offset)
    {
        Add(group, new Channel(name, null, 3, 0, 0, unit, factor, offset, 0, 0));
    }

    public void AddTimeSignal(int group, string name, int dataType, int bits, string unit, out int signal)
    {
        signal = Add(group, new Channel(name, null, 2, dataType, bits, unit, 1, 0, 0, 0));
    }

    public void AddSignal(int group, string name, string comment, int dataType, int bits, string unit, double factor, double offset, int hasNoValues, double noValue, out int signal)
    {
        signal = Add(group, new Channel(name, comment, 0, dataType, bits, unit, factor, offset, hasNoValues, noValue));
    }

    public void MakeGroups()
    {
        long nextDg = 0;
        for (var g = groups.Count - 1; g >= 0; g--)
        {
            var group = groups[g];
            var invalBits = 0;
            foreach (var c in group.Channels)
            {
                c.ByteOffset = group.DataBytes;
                group.DataBytes += c.Bits / 8;
                if (c.HasNoValues != 0)
                    c.InvalBit = invalBits++;
            }
            var invalBytes = (invalBits + 7) / 8;
            group.Record = new byte[group.DataBytes + invalBytes];
            long nextCn = 0;
            for (var i = group.Channels.Count - 1; i >= 0; i--)
            {
                var c = group.Channels[i];
                long cc = 0;
                if (c.Factor != 1 || c.Offset != 0)
                {
                    cc = Block("CC", 40, 0, 0, 0, 0);
                    w.Write(1 | 2L << 48);
                    w.Write(new byte[16]);
                    w.Write(c.Offset);
                    w.Write(c.Factor);
                }
                var name = Text("TX", c.Name);
                var unit = Text("TX", c.Unit);
                var comment = Text("TX", c.Comment);
                nextCn = Block("CN", 72, nextCn, 0, name, 0, cc, 0, unit, comment);
                // type, sync type (time for masters), data type, bit offset
                w.Write(new[] { (byte)c.Type, (byte)(c.Type == 0 ? 0 : 1), (byte)c.DataType, (byte)0 });
                w.Write(c.ByteOffset);
                w.Write(c.Bits);
                w.Write(c.HasNoValues != 0 ? 2 : 0);
                w.Write(c.InvalBit);
                w.Write(new byte[52]);
            }
            var acquisitionName = Text("TX", group.Name);
            group.Cg = Block("CG", 32, 0, nextCn, acquisitionName, 0, 0, 0);
            w.Write(new byte[24]);
            w.Write(group.DataBytes);
            w.Write(invalBytes);
            group.Dg = nextDg = Block("DG", 8, nextDg, group.Cg, 0, 0);
            w.Write(0L);
        }
        // HD dg_first
        Patch(88, nextDg);
    }

    public void SetSignalValue(int group, int signal, double value, int noValue)
    {
        var g = groups[group];
        var c = g.Channels[signal];
        var raw = noValue != 0 ? c.NoValue : (value - c.Offset) / c.Factor;
        var bytes = c.DataType == 4 ? BitConverter.GetBytes(raw) : BitConverter.GetBytes((long)Math.Round(raw));
        Array.Copy(bytes, 0, g.Record, c.ByteOffset, c.Bits / 8);
        if (c.HasNoValues != 0)
        {
            var at = g.DataBytes + c.InvalBit / 8;
            var bit = 1 << c.InvalBit % 8;
            g.Record[at] = (byte)(noValue != 0 ? g.Record[at] | bit : g.Record[at] & ~bit);
        }
    }

    public void WriteRecord(int group)
    {
        groups[group].Data.Write(groups[group].Record);
    }

    public void FlushGroup(int group)
    {
        var g = groups[group];
        var dt = Block("DT", g.Data.Length);
        g.Data.WriteTo(w.BaseStream);
        // DG data, CG cycle count
        Patch(g.Dg + 40, dt);
        Patch(g.Cg + 80, g.Data.Length / g.Record.Length);
    }

    public void Close()
    {
        w.Close();
    }
}
