/*
 * Tests SR3600Manager end to end over a socat pty pair: the manager opens one end, and Send writes
 * raw radar lines into the other. Each test builds its own temp folder, socat process and manager
 * in the constructor. Readings and errors go into blocking collections, so tests can wait for them
 * with a timeout. Dispose stops the manager, then socat, then removes the folder.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace FensaRel.SR3600Manager.Tests
{
	// Reads through the radar's stand-in: socat's pair of ptys, with stubs/sr3600 in LD_PRELOAD.
	public class SR3600ManagerTests : IDisposable
	{
		private readonly string folder = Directory.CreateTempSubdirectory().FullName;
		private readonly Process socat;
		private readonly SR3600Manager srMgr = new SR3600Manager();
		private readonly BlockingCollection<SpeedRecord> readings = new BlockingCollection<SpeedRecord>();
		private readonly BlockingCollection<string> errors = new BlockingCollection<string>();

		public SR3600ManagerTests()
		{
			socat = Process.Start("socat", String.Format("pty,link={0}/port,raw,echo=0 pty,link={0}/radar,raw,echo=0", folder));
			// Polls up to 50 times at 100 ms, about five seconds, for socat to create the link
			// before the port name is used.
			for (int i = 0; i < 50 && !File.Exists(folder + "/radar"); i++) Thread.Sleep(100);
			srMgr.PortName = folder + "/port";
			srMgr.Culture = CultureInfo.InvariantCulture;
			srMgr.CallBackHandler = readings.Add;
			srMgr.OnError = (message, e) => errors.Add(message);
		}

		public void Dispose()
		{
			srMgr.CleanupSR3600();
			socat.Kill();
			socat.WaitForExit();
			Directory.Delete(folder, true);
		}

		private void Send(string line)
		{
			using (FileStream radar = new FileStream(folder + "/radar", FileMode.Open, FileAccess.Write))
			{
				radar.Write(Encoding.ASCII.GetBytes(line));
			}
			// Pauses after each write so the manager has time to read one line before the next is
			// written.
			Thread.Sleep(300);
		}

		[Fact]
		public void ReadingsReachTheCallbackInBothUnits()
		{
			Assert.True(srMgr.InitSR3600());
			Send("001 045.0 MPH\r\n");
			Send("001 080.5 KPH\r\n");

			SpeedRecord first, second;
			Assert.True(readings.TryTake(out first, 5000));
			Assert.True(readings.TryTake(out second, 5000));
			Assert.Equal("MPH", first.speedUnit);
			// The expected values use a factor of 1.61 both ways: 45 × 1.61 = 72.45 and 80.5 /
			// 1.61 = 50.
			Assert.Equal(45, first.speedValueMPH, 3);
			Assert.Equal(72.45, first.speedValueKPH, 3);
			Assert.Equal("KPH", second.speedUnit);
			Assert.Equal(50, second.speedValueMPH, 3);
			Assert.Equal(80.5, second.speedValueKPH, 3);
			Assert.Empty(errors);
		}

		[Fact]
		public void ShortLineIsReportedAndGivesNoReading()
		{
			Assert.True(srMgr.InitSR3600());
			// One character shorter than the valid lines, with no space before the unit.
			Send("001 045.0MPH\r\n");

			string error;
			Assert.True(errors.TryTake(out error, 5000));
			Assert.StartsWith("Unable to parse SR3600 data: [001 045.0MPH", error);
			Assert.Empty(readings);
		}

		[Fact]
		public void MissingPortFailsToInitialize()
		{
			srMgr.PortName = folder + "/none";

			Assert.False(srMgr.InitSR3600());
			// Assert.Single also fails if more than one error was raised.
			Assert.StartsWith("Error initializing the serial port " + folder + "/none", Assert.Single(errors));
		}
	}
}
