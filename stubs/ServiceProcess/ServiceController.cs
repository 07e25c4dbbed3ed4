/*
 * Stand-in for Windows' service control manager (System.ServiceProcess.ServiceController), which
 * Mono does not implement. The installed services are read from the text file that the
 * environment variable SERVICES_FILE names, one service a line as "Name Status" (Running or
 * Stopped); with the variable unset or the file missing, no service is installed. Stop() writes
 * the service's line back as Stopped, and WaitForStatus() reads the file until the line shows the
 * status.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace System.ServiceProcess
{
    public class ServiceController
    {
        private readonly string status;

        private ServiceController(string serviceName, string status)
        {
            ServiceName = serviceName;
            this.status = status;
        }

        public string ServiceName { get; private set; }

        public bool CanStop
        {
            get { return status == "Running"; }
        }

        public static ServiceController[] GetServices()
        {
            return ReadLines()
                .Select(Fields)
                .Where(parts => parts.Length == 2)
                .Select(parts => new ServiceController(parts[0], parts[1]))
                .ToArray();
        }

        public void Stop()
        {
            var lines = ReadLines().Select(line => Fields(line).FirstOrDefault() == ServiceName ? ServiceName + " Stopped" : line);
            File.WriteAllLines(Environment.GetEnvironmentVariable("SERVICES_FILE"), lines.ToArray());
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus)
        {
            while (!GetServices().Any(s => s.ServiceName == ServiceName && s.status == desiredStatus.ToString()))
            {
                Thread.Sleep(100);
            }
        }

        private static string[] Fields(string line)
        {
            return line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static string[] ReadLines()
        {
            var path = Environment.GetEnvironmentVariable("SERVICES_FILE");
            return string.IsNullOrEmpty(path) || !File.Exists(path) ? new string[0] : File.ReadAllLines(path);
        }
    }

    public enum ServiceControllerStatus
    {
        Stopped = 1
    }
}
