/*
 * Prepares the local search index for a server upgrade and exits with 0 on success or 1 on any
 * failure, logging each outcome to the event log. Main first requires exactly one non-empty
 * argument and writes it as JAVA_HOME. It then loads missing assemblies from embedded resources,
 * stops the two product services and points the shared connection setting at the local server. The
 * prep tool is then asked four questions in order: whether the instance exists, whether the index
 * exists, whether the server is upgraded and whether the index is upgraded. PrepareIndex runs only
 * when the first two are true and the last two are false.
 */
using System;
using System.Linq;
using Nest;
using Elasticsearch.Net;
using Elasticsearch.Net.Connection;
using System.Diagnostics;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.ServiceProcess;

namespace ElasticSearch2xUpgrader
{
    public class Program
    {
        private static int Main(string[] args)
        {
            // There must be a path to the Java JDK 'Home'.
            if ((1 != args.Length) || string.IsNullOrEmpty(args[0]))
            {
                // This is an error condition. Exit.
                EventLogOutput.AddLogEntry(EventLogEntryType.Error, "Expected path to the Java JDK installation. Exiting...");
                // Returning here leaves JAVA_HOME and the services untouched. For example, two
                // arguments or a single empty string both end at this line.
                return 1;
            }

            // A failed write has already been logged inside UpdateJavaHomeVariable, so only the
            // exit code is set here.
            if (!UpdateJavaHomeVariable(args[0])) return 1;

            // We are a stand-alone executable. Therefore we need custom/special assembly resolution.
            CreateResourceLoader();

            EventLogOutput.AddLogEntry(EventLogEntryType.Information, "ZenveRo ElasticSearch 2.x Preparation Tool (v{0}) starting...\r\n", Assembly.GetExecutingAssembly().GetName().Version);

            // Any exception from the steps below, including the ones rethrown by
            // StopZenveRoServices, becomes a logged error and exit code 1 instead of an unhandled
            // crash.
            try
            {
                // Stop ZenveRo services, in case they are running.
                // Doing this will cause the entire command to fail if the user is not an administrator.
                StopZenveRoServices();

                // At this point we must have a running elasticsearch instance in order to do work.
                ZenveRoElasticSearchConnection.ElasticSearchServerAddress = "http://localhost:9200"; // Default ElasticSearch running port for Zenvero.

                ZenveRoES2xPrepTool tool = new ZenveRoES2xPrepTool();

                // Each query runs only after the one before it has succeeded. A missing instance
                // or index is logged as information, not treated as an error.
                if (tool.DoesInstanceExist())
                {
                    if (tool.DoesIndexExist())
                    {
                        // Only update the index if we are updating ES to 2.0
                        if (!tool.IsServerUpgraded())
                        {
                            if (!tool.IsIndexUpgraded())
                            {
                                tool.PrepareIndex();

                                EventLogOutput.AddLogEntry(EventLogEntryType.Information, "All types have been migrated.");
                            }
                            else
                            {
                                EventLogOutput.AddLogEntry(EventLogEntryType.Information, "Skipping migration because the Elasticsearch index has already been upgraded.");
                            }
                        }
                        else
                        {
                            EventLogOutput.AddLogEntry(EventLogEntryType.Information, "Skipping migration because the Elasticsearch server is already running v2.0 or greater.");
                        }
                    }
                    else
                    {
                        EventLogOutput.AddLogEntry(EventLogEntryType.Information, "There was no ZenveRo index detected on the Elasticsearch server.");
                    }
                }
                else
                {
                    EventLogOutput.AddLogEntry(EventLogEntryType.Information, "There was no Elasticsearch instance detected.");
                }

                // Every skip path also reaches this line, so exit code 0 means nothing failed, not
                // that a migration took place.
                return 0;
            }
            catch (Exception ex)
            {
                EventLogOutput.AddLogEntry(EventLogEntryType.Error, "An error occurred while attempting to upgrade the elasticsearch index. {0}", ex);
                return 1;
            }
        }

        /// <summary>
        /// A service is stopped only if it is installed under that exact name and reports that it
        /// can stop, and the tool waits until it reports the stopped state. A failure
        /// is rethrown as a plain Exception that carries only the inner message, which Main then
        /// logs.
        /// </summary>
        private static void StopZenveRoServices()
        {
            try
            {
                // If these services are running then database updates will fail.
                // Lets stop them just to be safe.
                ServiceController serviceProxy = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == "ZenveRoProxy");

                // A service that is not installed gives null and is skipped without any log entry.
                if (serviceProxy != null && serviceProxy.CanStop)
                {
                    serviceProxy.Stop();
                    serviceProxy.WaitForStatus(ServiceControllerStatus.Stopped);
                }
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Failed to stop the ZenveRo proxy service. {0}", ex.Message));
            }

            try
            {
                ServiceController serviceWebServices = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == "ZenveRoWeb");
                if (serviceWebServices != null && serviceWebServices.CanStop)
                {
                    serviceWebServices.Stop();
                    serviceWebServices.WaitForStatus(ServiceControllerStatus.Stopped);
                }
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Failed to stop the ZenveRo web service. {0}", ex.Message));
            }
        }

        /// <summary>
        /// Registers a handler that the runtime calls when it cannot locate an assembly. The
        /// handler takes the simple name from the requested full name and adds .dll. For example, a
        /// request for Nest with version and key details becomes Nest.dll. The first manifest
        /// resource whose name ends that way is read into memory and loaded.
        /// </summary>
        private static void CreateResourceLoader()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
                                                            {
                                                                var assemblyName = new AssemblyName(args.Name).Name + ".dll";
                                                                var resource = 
                                                                    Array.Find(
                                                                        Assembly.GetExecutingAssembly().
                                                                                    GetManifestResourceNames(),
                                                                        element => element.EndsWith(assemblyName));

                                                            // Returning null tells the runtime that this handler
                                                            // cannot supply the assembly, so the normal load
                                                            // failure follows.
                                                            if (string.IsNullOrEmpty(resource))
                                                                    return null;

                                                                using (
                                                                    var stream =
                                                                        Assembly.GetExecutingAssembly().
                                                                                    GetManifestResourceStream(
                                                                                        resource))
                                                                {
                                                                    // The whole resource is buffered, because
                                                                    // Assembly.Load takes a byte array rather than a
                                                                    // stream.
                                                                    var block = new Byte[stream.Length];
                                                                    stream.Read(block, 0, block.Length);

                                                                    return Assembly.Load(block);
                                                                }
                                                            };
        }

        /// <summary>
        /// The system variable "JAVA_HOME" is used by elasticsearch during startup.
        /// For Elasticsearch to work properly, this variable must point to the correct version of Java and must be the actual installation root (Not the 'bin' directory).
        /// </summary>
        /// <param name="path">The actual path to the Java installation root.</param>
        /// <returns>True if the environment variable was successfully changed / updated. False otherwise.</returns>
        private static bool UpdateJavaHomeVariable(string path)
        {
            // The machine-level write needs administrative rights. If it throws, the process-level
            // write is skipped and the exception is logged below.
            try
            {
                // Set it for the machine first, then for the current process.
                Environment.SetEnvironmentVariable("JAVA_HOME", path, EnvironmentVariableTarget.Machine);
                // The machine-level value is stored for processes started later, such as the
                // server, but it does not change this process's own environment block. That is why
                // the value is written a second time here.
                Environment.SetEnvironmentVariable("JAVA_HOME", path, EnvironmentVariableTarget.Process);

                return true;
            }
            catch (Exception ex)
            {
                EventLogOutput.AddLogEntry(EventLogEntryType.Error, "Failed to set the JAVA_HOME environment variable.\r\nError message: {0}", ex.Message);

                return false;
            }
        }
    }
}
