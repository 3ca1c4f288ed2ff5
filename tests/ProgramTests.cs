using System;
using System.IO;
using Xunit;

public class ProgramTests
{
    byte[] file;

    long Long(long at) => BitConverter.ToInt64(file, (int)at);
    double Real(long at) => BitConverter.ToDouble(file, (int)at);
    // link i of a block, and where its data starts
    long Link(long block, int i) => Long(block + 24 + 8 * i);
    long Data(long block) => block + 24 + 8 * Long(block + 16);

    [Fact]
    public void ProgramWritesBothGroups()
    {
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
        typeof(MDF4Writer.MDF4Writer).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });
        file = File.ReadAllBytes(@"C:\Temp\M4Test.mf4");
        var dg1 = Link(64, 0);
        var dg2 = Link(dg1, 0);
        var cg1 = Link(dg1, 1);
        Assert.Equal(10000, Long(Data(cg1) + 8));
        Assert.Equal(10000, Long(Data(Link(dg2, 1)) + 8));
        // group 1: virtual time, 10 s + 0.1 s per record
        var time = Link(cg1, 1);
        Assert.Equal(3, file[Data(time)]);
        Assert.Equal(10.0, Real(Data(Link(time, 4)) + 24));
        Assert.Equal(0.1, Real(Data(Link(time, 4)) + 32));
        // group 2 records of 19 bytes: Time 8, Square 1, Sawtooth 1 stored as (value + 5) / 0.1, Ramp 8, invalidation bits 1
        var records = Data(Link(dg2, 2));
        Assert.Equal(90, file[records + 4999 * 19 + 9]);
        Assert.Equal(0, file[records + 4999 * 19 + 18]);
        Assert.Equal(7, file[records + 5000 * 19 + 18]);
    }
}
