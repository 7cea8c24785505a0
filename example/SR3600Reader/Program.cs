using System;
using System.Globalization;

namespace FensaRel.SR3600Manager.Example
{
	// Prints the radar's readings and errors until the end of its input.
	// Usage: SR3600Reader <port name> [baud rate]
	static class Program
	{
		static void Main(string[] args)
		{
			SR3600Manager srMgr = new SR3600Manager();
			srMgr.PortName = args[0];
			if (args.Length > 1)
			{
				srMgr.BaudRate = Int32.Parse(args[1]);
			}
			srMgr.Culture = CultureInfo.InvariantCulture;
			srMgr.CallBackHandler = speed => Console.WriteLine("{0:HH:mm:ss.fff} {1:0.##} MPH {2:0.##} km/h ({3})", speed.timestamp, speed.speedValueMPH, speed.speedValueKPH, speed.speedUnit);
			srMgr.OnError = (message, e) => Console.WriteLine("Error: " + message);

			if (srMgr.InitSR3600())
			{
				while (Console.ReadLine() != null) ;
				srMgr.CleanupSR3600();
			}
		}
	}
}
