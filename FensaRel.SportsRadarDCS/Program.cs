/*
 * Starts the process as a Windows service running one DCS instance.
 */
namespace FensaRel.SportsRadarDCS
{
    static class Program
    {
        static void Main()
        {
            System.ServiceProcess.ServiceBase[] serviceBase = { new DCS() };
            
            System.ServiceProcess.ServiceBase.Run(serviceBase);
        }
    }
}
