/*
 * Runs a Windows service that reads speed readings from an SR3600 device on a serial port, stores
 * them in SQL Server and pushes them to WCF subscribers. OnStart applies settings from the
 * DCSModules/SR3600 config section, opens a data series row, registers SR3600Data and SR3600Error
 * as device callbacks, initialises the device and then opens the WCF host. Each reading passes
 * through SR3600Data, which filters, calibrates, stores, counts and broadcasts it. OnStop closes
 * the series with its end time and point count. Failures are routed to SR3600Error, which stops
 * the service once the error limit is reached.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Data.SqlClient;
using System.Data;
using System.Configuration;
using System.ComponentModel;

using System.Net.Sockets;
using System.Threading;

using FensaRel.SR3600Manager;
using FensaRel.SportsRadar.ServiceContracts;

using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Channels;
using System.Globalization;
using System.IO.Ports;

namespace FensaRel.SportsRadarDCS
{
    public class DCS : ServiceBase
    {
        private IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Gives the service its ServiceName and creates the component container that Dispose
        /// releases.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "SportRadar Data Collection Service";
        }

        // how many errors before we shut down
        protected int ERRORLIMIT = 10;

        /// <summary>
        /// Wraps the serial device; it is configured and given its callbacks in OnStart and
        /// released in OnStop.
        /// </summary>
        private FensaRel.SR3600Manager.SR3600Manager srMgr;
        /// <summary>
        /// Used only to broadcast readings. Its subscriber dictionary is static, so it sees the
        /// clients that registered through the instance the WCF host creates.
        /// </summary>
        private SubscriptionServer speedServer = new SubscriptionServer();
        /// <summary>
        /// Counts calls to SR3600Error since the last OnStart and is compared with ERRORLIMIT.
        /// </summary>
        private int errorCount; // logs a simple error count to keep us from serial port errors
        /// <summary>
        /// Grows only when a data row insert reports exactly one affected row, and is written to
        /// data_points when the series closes.
        /// </summary>
        private int dataPoints; // we'll count the data points accumulated for this time period
        /// <summary>
        /// Multiplier applied to both speed units of every accepted reading; it is parsed with the
        /// configured culture.
        /// </summary>
        private float calibrationFactor;
 
        private ServiceHost wcfHost;
        /// <summary>
        /// Built from the Culture app setting; it is used to parse CalibrationFactor and is passed
        /// to the device manager.
        /// </summary>
        private CultureInfo culture;

        /// <summary>
        /// Only builds the manager; no configuration, database or device work happens until
        /// OnStart.
        /// </summary>
        public DCS()
        {            
            InitializeComponent();
            srMgr = new SR3600Manager.SR3600Manager();
        }

        protected override void OnStart(string[] args)
        {
            // This is here to eliminate a startup dependency for SQL on SR3600DCS
            // otherwise we should probably list SQL as a dependency
            // and just fail
            Thread.Sleep(TimeSpan.FromSeconds(12));
            // Both counters restart on each start, so the new series counts only its own points
            // and errors.
            dataPoints = 0;
            errorCount = 0;

            // Any exception in this block, such as Int32.Parse failing on a missing or non-numeric
            // setting, is logged and stops the service before the WCF host is created.
            try
            {
                // init the device
                srMgr.PortName = ((System.Collections.Specialized.NameValueCollection)ConfigurationManager.GetSection("DCSModules/SR3600"))["PortName"];
                srMgr.BaudRate = Int32.Parse(((System.Collections.Specialized.NameValueCollection)ConfigurationManager.GetSection("DCSModules/SR3600"))["BaudRate"]);
                srMgr.DataBits = Int32.Parse(((System.Collections.Specialized.NameValueCollection)ConfigurationManager.GetSection("DCSModules/SR3600"))["DataBits"]);

                // stupidly, we have to iterate the enum to find the right one...
                int stopBits = Int32.Parse(((System.Collections.Specialized.NameValueCollection)ConfigurationManager.GetSection("DCSModules/SR3600"))["StopBits"]);
                // A value of 1 and any unrecognised value, such as 3, both map to StopBits.One.
                switch (stopBits)
                {
                    case 0:
                        srMgr.StopBits = System.IO.Ports.StopBits.None;
                        break;
                    case 2:
                        srMgr.StopBits = System.IO.Ports.StopBits.Two;
                        break;
                    case 1:
                    default:
                        srMgr.StopBits = System.IO.Ports.StopBits.One;
                        break;
                }

                // Matching is case-sensitive. A missing key gives null, and null or unmatched text
                // such as "even" falls through to Parity.None.
                switch((((System.Collections.Specialized.NameValueCollection)ConfigurationManager.GetSection("DCSModules/SR3600"))["Parity"]))
                {
                    case "Even":
                        srMgr.Parity = System.IO.Ports.Parity.Even;
                        break;
                    case "Odd":
                        srMgr.Parity = System.IO.Ports.Parity.Odd;
                        break;
                    case "None":
                    default:
                        srMgr.Parity = System.IO.Ports.Parity.None;
                        break;                        
                }

                // setup callback delegate
                srMgr.CallBackHandler = SR3600Data;
                // Both handlers are assigned before InitSR3600 runs, so the manager already has
                // them when the device is initialised.
                srMgr.OnError = SR3600Error;

                // read the culture from app.config
                culture = new CultureInfo(ConfigurationManager.AppSettings.Get("Culture"));
                // The culture has to exist before CalibrationFactor is parsed below. Under de-DE,
                // for example, the text "1,05" parses as 1.05.
                srMgr.Culture = culture;

                // get our calibration factor
                calibrationFactor = Single.Parse(((System.Collections.Specialized.NameValueCollection)ConfigurationManager.GetSection("DCSModules/SR3600"))["CalibrationFactor"], culture);
                
                // open data series in SQL
                this.OpenSR3600DataSeries();

                // This runs after the series row is inserted, so readings stored by SR3600Data
                // have an open series to reference. OpenSR3600DataSeries reports its failures
                // through SR3600Error instead of throwing, so startup continues even if that
                // insert fails.
                srMgr.InitSR3600();
                
                WriteToApplicationLog("SR3600 DCS ready. Listening on " + this.srMgr.PortName, EventLogEntryType.Information);
            }
            catch (Exception ex)
            {
                WriteToApplicationLog("Error initializing application", EventLogEntryType.Error);
                WriteToApplicationLog(ex.Message, EventLogEntryType.Error);
                // Returning here skips CreateServiceHost, so no endpoint is opened after a failed
                // device start.
                this.Stop();
                return;
            }          
            // CreateServiceHost handles its own CommunicationException. In that case the service
            // keeps collecting data without the endpoint.
            this.CreateServiceHost();
        }

        /// <summary>
        /// The series is closed first so the row receives the final point count; then the device
        /// and the WCF host are released.
        /// </summary>
        protected override void OnStop()
        {
            CloseSR3600DataSeries();
            this.srMgr.CleanupSR3600();
            this.RemoveServiceHost();
        }

        /// <summary>
        /// Inserts a new series row with the start time, calibration factor and the channel and
        /// property settings. SR3600Data later ties each reading to this row through its series_id.
        /// A row count other than one, or any exception, goes to SR3600Error and counts toward the
        /// limit instead of propagating.
        /// </summary>
        private void OpenSR3600DataSeries()
        {
            string connStr = ConfigurationManager.ConnectionStrings["SportsRadarDCS"].ConnectionString;
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                SqlCommand cmd = new SqlCommand();
                cmd.CommandType = System.Data.CommandType.Text;
                cmd.CommandText = @"INSERT INTO [DCS].[dbo].[SR3600DataSeries]   
                                    ([system_name]  
                                    ,[start_date]  
                                    ,[calibration_factor]  
                                    ,[channel_name]  
                                    ,[property_id]  
                                    ,[property_description]) VALUES  
                                    (@system_name  
                                    ,@start_date  
                                    ,@calibration_factor  
                                    ,@channel_name  
                                    ,@property_id  
                                    ,@property_description) ";

                cmd.Parameters.Add(new SqlParameter("@system_name", ConfigurationManager.AppSettings.Get("SystemName")));
                cmd.Parameters.Add(new SqlParameter("@start_date", DateTime.Now));
                cmd.Parameters.Add(new SqlParameter("@calibration_factor", this.calibrationFactor));
                cmd.Parameters.Add(new SqlParameter("@channel_name", ((System.Collections.Specialized.NameValueCollection)ConfigurationManager.GetSection("DCSModules/SR3600"))["Channel"]));
                cmd.Parameters.Add(new SqlParameter("@property_id", ((System.Collections.Specialized.NameValueCollection)ConfigurationManager.GetSection("DCSModules/SR3600"))["PropertyId"]));
                cmd.Parameters.Add(new SqlParameter("@property_description", ((System.Collections.Specialized.NameValueCollection)ConfigurationManager.GetSection("DCSModules/SR3600"))["PropertyDescription"]));
                
                cmd.Connection = conn;
                try
                {
                    conn.Open();
                    int recordsAffected = cmd.ExecuteNonQuery(); 
                    if (recordsAffected != 1)
                    {
                        SR3600Error("Error writing to the database.", null);
                    }
                }
                catch (Exception ex)
                {
                    SR3600Error(ex.Message, ex);
                }
                finally
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// Hosts SubscriptionServer at the WCFServiceHost URI from config. The relative endpoint
        /// address "SubscriptionServer" is appended to that base URI.
        /// </summary>
        private void CreateServiceHost()
        {
            Uri address = new Uri(((System.Collections.Specialized.NameValueCollection)ConfigurationManager.GetSection("DCSModules/SR3600"))["WCFServiceHost"]);

            this.wcfHost = new ServiceHost(typeof(SubscriptionServer), address);

            try
            {
                // WSDualHttpBinding carries duplex callbacks, which SubscribeSpeedEvent needs in
                // order to obtain each client's callback channel.
                wcfHost.AddServiceEndpoint(typeof(ISubscriptionServer), new WSDualHttpBinding(), "SubscriptionServer");
                // adding metadata behavior
                ServiceMetadataBehavior metaDataBehavior = new ServiceMetadataBehavior();
                // Publishes service metadata over HTTP GET at the base address so clients can
                // generate proxies.
                metaDataBehavior.HttpGetEnabled = true;
                this.wcfHost.Description.Behaviors.Add(metaDataBehavior);


                wcfHost.Open();
            }
            catch (CommunicationException ex)
            {
                WriteToApplicationLog(ex.Message, EventLogEntryType.Error);
                // Abort moves the host to the closed state at once; the service then runs without
                // the subscription endpoint.
                wcfHost.Abort();
            }
        }

        /// <summary>
        /// wcfHost is still null when OnStart returned before CreateServiceHost, which is why the
        /// close is null-conditional. Close failures are only logged.
        /// </summary>
        private void RemoveServiceHost()
        {
            try
            {
                wcfHost?.Close();
            }
            catch (CommunicationException ex)
            {
                WriteToApplicationLog(ex.Message, EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Sets the end time and point count on the row with the latest start_date, but only if
        /// that row's end_date is still null. If the newest series is already closed, or no series
        /// exists, no row changes and SR3600Error logs a database error.
        /// </summary>
        private void CloseSR3600DataSeries()
        {
            string connStr = ConfigurationManager.ConnectionStrings["SportsRadarDCS"].ConnectionString;
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                SqlCommand cmd = new SqlCommand();
                cmd.CommandType = System.Data.CommandType.Text;
                cmd.CommandText = @"UPDATE [DCS].[dbo].[SR3600DataSeries]   
                                   SET [end_date] = @end_date
                                      ,[data_points] = @data_points
                                     WHERE [start_date] = (SELECT max([start_Date]) from [DCS].[dbo].[SR3600DataSeries])
                                    AND [end_date] is null ";

                cmd.Parameters.Add(new SqlParameter("@end_date", DateTime.Now));
                cmd.Parameters.Add(new SqlParameter("@data_points", this.dataPoints));

                cmd.Connection = conn;
                try
                {
                    conn.Open();
                    int recordsAffected = cmd.ExecuteNonQuery();
                    if (recordsAffected != 1)
                    {
                        SR3600Error("Error writing to the database.", null);                        
                    }
                    
                }
                catch (Exception ex)
                {
                    SR3600Error(ex.Message, ex);                    
                }
                finally
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// The manager calls this for each reading. It filters and calibrates the reading, inserts
        /// it under the open series, counts the insert when it succeeds and forwards the record to
        /// subscribers. Database exceptions are passed to SR3600Error and don't reach the manager.
        /// </summary>
        private void SR3600Data(SpeedRecord speed)
        {
            // let's just filter some stuff before we write to the database
            // throw out really slow speeds
            if (speed.speedValueMPH < 5 || speed.speedValueMPH > 100)
            {
                // Out-of-range readings are still stored and broadcast, marked with -1 in both
                // units. The range test uses only the uncalibrated MPH value, so a 99 MPH reading
                // with a factor of 1.1 is kept and stored as 109.
                speed.speedValueMPH = -1;
                speed.speedValueKPH = -1;
            }
            else
            {
                // if we have a calibration factor, apply it...
                speed.speedValueKPH = Math.Round((speed.speedValueKPH * this.calibrationFactor),0);
                // Rounding to zero digits uses Math.Round's default round-half-to-even rule: a
                // factor of 1.1 turns 50 into 55, and a product of exactly 42.5 becomes 42.
                speed.speedValueMPH = Math.Round((speed.speedValueMPH * this.calibrationFactor),0);                
            }

            string connStr = ConfigurationManager.ConnectionStrings["SportsRadarDCS"].ConnectionString;
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                SqlCommand cmd = new SqlCommand();
                cmd.CommandType = System.Data.CommandType.Text;
                cmd.CommandText = @"INSERT INTO [DCS].[dbo].[SR3600Data]   
                                        ([series_id]     
                                        ,[dcs_time]     
                                        ,[dcs_speed_mph]    
                                        ,[dcs_speed_kph])
                                    SELECT     
                                    (SELECT max([series_id]) from [DCS].[dbo].[SR3600DataSeries] where [end_date] is null)   
                                        ,@t   
                                        ,@p1  
                                        ,@p2";

                // series_id comes from the subquery: the highest series_id whose end_date is null.
                // Readings therefore join the series that OpenSR3600DataSeries left open, and with
                // no open series the value is NULL.
                cmd.Parameters.Add(new SqlParameter("@t", speed.timestamp));
                cmd.Parameters.Add(new SqlParameter("@p1", speed.speedValueMPH));
                cmd.Parameters.Add(new SqlParameter("@p2", speed.speedValueKPH));

                cmd.Connection = conn;
                try
                {
                    conn.Open();
                    // Subscribers are notified even when the row count isn't one. They are not
                    // notified when Open or ExecuteNonQuery throws, because control jumps to the
                    // catch.
                    int recordsAffected = cmd.ExecuteNonQuery();
                    if (recordsAffected != 1)
                    {
                        SR3600Error("Error writing to the database.", null);
                    }
                    else
                    {
                        this.dataPoints++;
                    }
                    // then notify our subscribers
                    speedServer.NotifySubscribers(speed);
                }
                catch (Exception ex)
                {
                    SR3600Error(ex.Message, ex);
                }                                
                finally
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// Logs the message, then the exception's message and its immediate inner exception's
        /// message when they are present. e is null for row-count failures.
        /// </summary>
        private void SR3600Error(string message, Exception e)
        {
            WriteToApplicationLog(message, EventLogEntryType.Error);
            if (e != null)
            {
                WriteToApplicationLog(e.Message, EventLogEntryType.Error);
            }
            if (e != null && e.InnerException != null)
            {
                WriteToApplicationLog(e.InnerException.Message, EventLogEntryType.Error);
            }
            // count the errors and stop the service after a while
            if (++errorCount == ERRORLIMIT)
            {
                // The pre-increment with an equality test requests Stop exactly once: on the tenth
                // error when ERRORLIMIT is 10. Later errors are still logged but don't call Stop
                // again.
                WriteToApplicationLog("Too many errors. Shutting down service.", EventLogEntryType.Error);
                this.Stop();
            }            
        }

        // our app logging method
        public static void WriteToApplicationLog(string message, EventLogEntryType type)
        {
            // This method is static so SubscriptionServer can log too. The event source is created
            // under the Application log the first time it is missing.
            string eventLogName   = "SR3600 Data Collection Service";
            string eventLogParent = "Application";

            if (!EventLog.SourceExists(eventLogName))
            {
                EventLog.CreateEventSource(eventLogName, eventLogParent);
            }

            EventLog.WriteEntry(eventLogName, message, type);
        }       
    }
}
