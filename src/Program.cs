using System;
using MDF4Writer;

namespace CSharpWriterExample
{
    class Program
    {
        static void Main(string[] args)
        {
            // define data types
            var unsignedType = 0;
            var signedType = 2;
            var floatType = 4;

            // create COM server instance
            var testWriter = (MDF4Writer.MDF4Writer)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("{891BCB49-095B-417C-9235-564194E85533}")) ?? typeof(MDF4Writer.MDF4Writer));

            int group1, group2, signal1, signal2, signal3, signal4, signal5, signal6, signal7;

            // define number of records of group 1
            var numberOfRecords1 = 10000;

            // init variables to calculate time diff
            var t1 = 0.0;
            var t2 = 0.0;
            var tDiff = 0.0;
            var diff = 0.0;
            // init variables to add delay to time channel
            var tRand = 0.0;
            var sum = 0.0;

            // create Random instance
            var random = new Random();

            // define file to be saved
            testWriter.strPathName = @"C:\Temp\M4Test.mf4";

            // create file
            testWriter.CreateMDF4("Caller", "Lego", "1.0", "No comment", 410);

            // add group
            testWriter.AddGroup("Group 1 Test", numberOfRecords1, out group1);
            testWriter.AddTimeInfo(group1, "Time", "s", 0.1, 10);
            testWriter.AddSignal(group1, "Square", "Signal with square wave", unsignedType, 8, "V", 1.0, 0.0, 0, 0.0, out signal1);
            testWriter.AddSignal(group1, "Sawtooth", "Signal with sawtooth wave", signedType, 8, "A", 1.0, 0.0, 0, 0.0, out signal2);
            testWriter.AddSignal(group1, "Ramp", "Signal with ramp wave", floatType, 64, "m", 1.0, 0.0, 0, 0.0, out signal3);

            // add group with time signal
            testWriter.AddGroup64("Group 2 Test", numberOfRecords1, out group2);
            testWriter.AddTimeSignal(group2, "Time", floatType, 64, "s", out signal4);
            testWriter.AddSignal(group2, "Square", "Signal with square wave", unsignedType, 8, "V", 1.0, 0.0, 1, -100.0, out signal5);
            testWriter.AddSignal(group2, "Sawtooth", "Signal with sawtooth wave", signedType, 8, "A", 0.1, -5.0, 1, 0.0, out signal6);
            testWriter.AddSignal(group2, "Ramp", "Signal with ramp wave", floatType, 64, "m", 1.0, 0.0, 1, 0.0, out signal7);

            // create groups headers and signal description blocks
            testWriter.MakeGroups();

            // Each pass writes one record to group 1 and then one to group 2, so both groups end
            // with numberOfRecords1 records.
            for (var i = 0; i < numberOfRecords1; ++i)
            {
                // set signal values
                testWriter.SetSignalValue(group1, signal1, (i < numberOfRecords1 / 2) ? 0.0 : 255.0, 0);
                // i % 10 - 5 cycles from -5 to 4, giving a sawtooth with a period of 10 records.
                testWriter.SetSignalValue(group1, signal2, (i % 10) - 5.0, 0);
                testWriter.SetSignalValue(group1, signal3, i, 0);
                testWriter.WriteRecord(group1);

                // jittered timestamp with a jump after half of the records
                tRand = (i / 10.0) + ((random.Next(32768) - 16384) / 16384.0 / 100.0);
                // Jitter spans -0.01 up to just under +0.01, because Next(32768) - 16384 ranges
                // from -16384 to 16383. tDiff is set once, at record 5001, to about 500.1, so the
                // 0.0 test keeps it from being overwritten.
                if ((i > (numberOfRecords1 / 2)) && (0.0 == tDiff))
                    tDiff = tRand;
                // Before the jump tDiff is 0, so sum is about i/10. From record 5001 on, sum is
                // about 500.1 + i/10, which makes timestamps leap by roughly 500 s.
                sum = tRand + tDiff;
                // remember first and last timestamp
                if (i == 0)
                    t1 = sum;
                else
                    t2 = sum;
                // set signal values
                testWriter.SetSignalValue(group2, signal4, sum, 0);
                var noValue = 0;
                // The last argument is 1 only at record 5000, where the square wave switches from
                // 0 to 255.
                if (i == (numberOfRecords1 / 2))
                    noValue = 1;
                testWriter.SetSignalValue(group2, signal5, (i < numberOfRecords1 / 2) ? 0.0 : 255.0, noValue);
                testWriter.SetSignalValue(group2, signal6, (i % 10) - 5.0, noValue);
                testWriter.SetSignalValue(group2, signal7, i, noValue);
                testWriter.WriteRecord(group2);
            }

            // close MDF4 file
            testWriter.FlushGroup(group1);
            testWriter.FlushGroup(group2);
            testWriter.Close();

            // This spans the first to the last timestamp, including the jump, so it comes to about
            // 1500 s.
            diff = t2 - t1;
        }
    }
}
