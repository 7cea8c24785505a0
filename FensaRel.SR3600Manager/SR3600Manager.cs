/*
 * Reads speed readings from a radar unit over a serial port and passes each one to a
 * caller-supplied callback. Set the port settings, culture and handlers through the properties
 * before calling InitSR3600, which copies the settings onto the port, subscribes the receive
 * handler and opens the port. SerialPort raises PortDataReceived on a secondary thread. Each
 * handled line fills the shared sr3600Data record in both units. Failures are passed to the
 * OnError handler when one is set and are otherwise dropped.
 */
using System;
using System.Globalization;
using System.IO.Ports;
using System.Threading ;

namespace FensaRel.SR3600Manager
{
	public delegate void ErrorHandler(string message, Exception e);
	public delegate void SpeedDataHandler(SpeedRecord speed);
	public struct SpeedRecord
	{
		public DateTime timestamp;
		public double speedValueMPH;
		public double speedValueKPH;
		public string speedUnit;
	}
	public class SR3600Manager
	{
		/// <summary>
		/// Pause in milliseconds between configuring the port and opening it.
		/// </summary>
		private static int COMMANDWAIT = 100;
		
		private string portName = "COM1";
		private int baudRate = 1200;
		private int dataBits = 8;
		private StopBits stopBits = StopBits.One;
		/// <summary>
		/// Left at its default of Parity.None unless the Parity property is set.
		/// </summary>
		private Parity parity;
		private string speedUnit = "MPH";
		
		private SerialPort comPort;
		private char[] delimiterChars = {' '};
		private SpeedDataHandler callbackHandler;
		private ErrorHandler errorHandler;
		
		private CultureInfo culture;

		private SpeedRecord sr3600Data;

		public SR3600Manager(SerialPort newPort)
		{
			comPort = newPort;
		}
		
		public SR3600Manager()
		{
			comPort = new SerialPort();
		}
		
		private void InitComPort( )
		{
			comPort.PortName = portName;
			comPort.BaudRate = baudRate;
			comPort.DataBits = dataBits;
			comPort.StopBits = stopBits;
			comPort.Parity   = parity;
			comPort.Handshake = Handshake.None;
			comPort.DtrEnable = true;
			comPort.RtsEnable = true;
			comPort.ReadTimeout = 1000;
			
			comPort.DataReceived += new SerialDataReceivedEventHandler(PortDataReceived);
			// The receive event fires only once at least this many bytes are buffered.
			comPort.ReceivedBytesThreshold = 14;
		}
		
		/// <summary>
		/// Returns false when configuring or opening fails, after reporting the exception to the
		/// error handler.
		/// </summary>
		public Boolean InitSR3600( )
		{
			Boolean retVal = true;
			
			try
			{
				InitComPort();
				Thread.Sleep(COMMANDWAIT);
				
				comPort.Open();
			}
			catch (Exception e)
			{
				retVal = false;
				if (errorHandler != null)
				{
					errorHandler(String.Format("Error initializing the serial port {0}: {1}\n", portName, e.Message), e);
				}
			}
			return retVal;
		}
		
		public void CleanupSR3600( )
		{
			comPort.Close();
		}
		
		private void PortDataReceived(object sender, SerialDataReceivedEventArgs e)
		{
			try
			{
				// ReadLine waits up to the 1000 ms ReadTimeout, and a timeout exception ends up in
				// the catch below.
				string Record = comPort.ReadLine();
				while (Record.Equals("")) Record = comPort.ReadLine();  // for some reason it jumps with COM 5 on SR3600 V1.75 the first time when being restarted.
				string[] RecordColumns = Record.Split(delimiterChars);
				
				// For example, columns "", "45" and "MPH" give 45 MPH and 72.45 KPH. A third
				// column shorter than three characters makes Substring throw, which the outer
				// catch reports.
				if (RecordColumns.Length >= 3)
				{
					sr3600Data.speedUnit = RecordColumns[2].Substring(0,3);
					sr3600Data.timestamp = DateTime.Now;

					if (sr3600Data.speedUnit.Equals("MPH"))
					{
						// A '?' becomes a space before parsing. With a null culture, float.Parse
						// uses the current culture.
						sr3600Data.speedValueMPH = float.Parse(RecordColumns[1].Replace('?', ' '), culture);
						sr3600Data.speedValueKPH = sr3600Data.speedValueMPH * 1.61;
					}
					else
					{
						sr3600Data.speedValueKPH = float.Parse(RecordColumns[1].Replace('?', ' '), culture);
						sr3600Data.speedValueMPH = sr3600Data.speedValueKPH / 1.61;
					}

					if (callbackHandler != null)
					{
						callbackHandler(sr3600Data);
					}
					// The callback received a copy of the struct, so clearing the fields here does
					// not change it.
					sr3600Data.speedValueMPH = 0;
					sr3600Data.speedValueKPH = 0;
				}
				else
				{
					if (errorHandler != null)
					{
						errorHandler("Unable to parse SR3600 data: ["+Record+"]", new Exception("SR3600Manager: Incomplete or invalid data record detected."));
					}
				}
			}
			catch (Exception ex)
			{
				if (errorHandler != null)
				{
					errorHandler("Error retrieving or parsing SR3600 data", ex);
				}
			}
		}
		
		public CultureInfo Culture
		{
			get { return culture; }
			set { culture = value; }
		}
		public String PortName
		{
			get { return portName; }
			set { portName = value; }
		}
		public int BaudRate
		{
			get { return baudRate; }
			set { baudRate = value; }
		}
		public int DataBits
		{
			get { return dataBits; }
			set { dataBits = value; }
		}
		public StopBits StopBits
		{
			get { return stopBits; }
			set { stopBits = value; }
		}
		public System.IO.Ports.Parity Parity
		{
			get { return parity; }
			set { parity = value; }
		}
		public string SpeedUnit  // Does not need to be specified for SR3600, but will allow it to be used for another radar manager if one were written.
		{
			get { return speedUnit; }
			// Any value other than "MPH" or "KPH" is ignored.
			set { if (value.Equals("MPH") || value.Equals("KPH"))
					speedUnit = value;
			}
		}
		public SpeedDataHandler CallBackHandler
		{
			set { callbackHandler = value; }
		}
		public ErrorHandler OnError
		{
			set { errorHandler = value; }
		}
	}
}
