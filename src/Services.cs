using System;
using System.Xml;
using System.ServiceProcess;

using Pelvevel.Diff.LoggableInterface;
using Pelvevel.Diff.PluginInterface;
using Pelvevel.Diff.PluginUtil;
using Pelvevel.Diff.SharedResources;
using Pelvevel.Diff.Util;

namespace Pelvevel.Diff.Collector
{
    /// <summary>
    /// A class to collect information about services.
    /// </summary>

    public class Services : PluginWithSharedResource
    {
        private static readonly PluginSchemaVersion kPluginVersion = new PluginSchemaVersion (3, 1);

        private const string kPluginName = "Services";
        // resource access format string. Access via SharedResourceConnector class.
        private const string kPluginDescrip = "res://Pelvevel.Diff.SharedResources.dll/" +
            "Pelvevel.Diff.SharedResources.internalPluginDescriptions.Services.htm";

        // output XML data for each service
        // category sub category and attribute constants
        private const string kAttributeServiceName = "Service Name";
        private const string kAttributeStatus = "Status";
        private const string kAttributeServiceType = "Service type";
        private const string kAttributeDependsOn = "Depends on";
        private const string kAttributeAccount = "Account";
        private const string kAttributeStartupType = "Startup Type";
        private const string kStartupTypeAutomatic = "Automatic";
        private const string kStartupTypeManual = "Manual";
        private const string kStartupTypeDisabled = "Disabled";

        /// <summary>
        /// Constructor.
        /// </summary>
        public Services(SharedResAccessor rm, PluginAddInfoAccessor addInfoResource) : base (rm, addInfoResource) {}


        // start of interface methods and properties
        /// <summary>
        /// Interface method to get the unique name of the plugin.
        /// </summary>
        /// <returns>the unique name of the plugin.</returns>
        public override string CategoryName
        {
            get
            {
                return kPluginName;
            }
        }

        /// <summary>
        /// Get plugin description as a html/text string.
        /// </summary>
        public override string CategoryDescription
        {
            get
            {
                return itsAddInfoResource.GetHtml(kPluginName);
            }
        }

        /// <summary>
        /// Interface method to get the version of the plugin.
        /// </summary>
        /// <returns>the version of the plugin.</returns>
        public override PluginSchemaVersion PluginVersion
        {
            get
            {   // Remember to increment the plugin schema version number above if schema changes!!!
                return kPluginVersion;
            }
        }

        // end of interface methods and properties

        /*******************************************************/

        #region internal static methods

        /// <summary>
        /// Packs the services data into the current node and 
        /// children nodes. It requires the parent node passed to it to
        /// be a node for the services group
        /// </summary>
        /// <param name="serviceDataNode">The node to write the data to</param>

        protected override void AddAllData (XmlElement serviceDataNode, IPluginProgressStatus interestedParty,
            ILoggable traceLogger)
        {
            // Get a list of services
            ServiceController[] theServices = ServiceController.GetServices();
            // Store data for each service in the sub tree
            AddServicesData(theServices, serviceDataNode, traceLogger);
        }

        protected void AddServicesData(ServiceController[] theServices, XmlElement serviceDataNode, ILoggable traceLogger)
        {
            // appending each service's data to the report node
            foreach (ServiceController aService in theServices)
            {
                // Get service data to add to node
                string aServiceStatus = aService.Status.ToString();
                string serviceDisplayName = aService.DisplayName;
                string serviceName = aService.ServiceName;
                string productNodeName;

                // A few services do amazingly have the same name and display name
                if (serviceDisplayName.Equals(serviceName))
                {
                    productNodeName = serviceName;
                }
                else
                {
                    // For example "Spooler" with display name "Print Spooler" gives "Spooler Print
                    // Spooler"; when the two names are equal, the name is used only once.
                    productNodeName = serviceName + " " + serviceDisplayName;
                }

                XmlElement aServiceNode = PluginHelper.AppendSubCategoryNode(
                   serviceDisplayName, productNodeName, aServiceStatus, serviceDataNode);

                // Append data to new subcategory node
                // Set as value such that the sub category can be sorted by the value name
                PluginHelper.AppendStringData(kAttributeStatus, aServiceStatus, aServiceNode);
                // The type of the service
                AppendServiceType(aService.ServiceType, aServiceNode);
                // The name of the service
                PluginHelper.AppendStringData(kAttributeServiceName, aService.ServiceName, aServiceNode);
                // The account the service is running from
                // This method will also add the service program file if found
                AppendServiceAccountInfo(aService, aServiceNode, traceLogger);
                // Append any services that this service depends on
                AppendServiceDependedOn(aService, aServiceNode);
                // Whether automatic, manual or disabled
                AppendServiceStartupType(serviceName, aServiceNode, traceLogger);

                // all done, close ServiceController used to extract this process data
                aService.Close();
            } 
        }// end of addServicesData ()

        private void AppendServiceStartupType(string serviceName, XmlElement currentServiceNode, ILoggable traceLogger)
        {
            // data that startup type is automatic or manual and if presented now, so append it
            // to the subtree
            string theType;

            ServicesUtil.StartType start = ServicesUtil.GetStartupType(serviceName, traceLogger);
            if (start == ServicesUtil.StartType.Automatic)
            {
                theType = kStartupTypeAutomatic;
            }
            else if (start == ServicesUtil.StartType.Manual)
            {
                theType = kStartupTypeManual;
            }
            else if (start == ServicesUtil.StartType.Disabled)
            {
                theType = kStartupTypeDisabled;
            }
            else
            {
                // A startup type other than the three mapped ones is logged, and no Startup Type
                // entry is written for it.
                traceLogger.LogError("Services Plugin: unknow service startup type: service: " + serviceName);
                return;
            }

            PluginHelper.AppendStringData(kAttributeStartupType, theType, currentServiceNode);
            	
        }

        private void AppendServiceAccountInfo(ServiceController pService, XmlElement pInsertionPoint, ILoggable traceLogger)
        {
            String userName;
            String executable;
            ServicesUtil.GetServiceAccount(pService.ServiceName, out userName, out executable, traceLogger);
            PluginHelper.AppendStringData(kAttributeAccount, userName, pInsertionPoint);

            // Add extra file information
            PluginHelperFileNodes.AppendProgramFileNodeMinData(executable, pInsertionPoint, traceLogger);
        }

        private void AppendServiceDependedOn(ServiceController aService, XmlElement insertionPoint)
        {
            ServiceController[] depSvcController;
            try
            {
                depSvcController = aService.ServicesDependedOn;
            }
            catch (InvalidOperationException)
            {
                //  Thrown if cannot get to the service's dependencies - none are written
                return;
            }

            // foundDep is set only after a name has been read, so an InvalidOperationException
            // part way through keeps the names gathered so far, and nothing is written if none
            // were read.
            if (depSvcController.Length != 0)
            {
                String theServices = "";
                bool foundDep = false;

                // Create strings with service names
                try
                {
                    foreach (ServiceController aSvc in depSvcController)
                    {
                        theServices = theServices + aSvc.ServiceName + " ";
                        foundDep = true;
                    }
                }
                catch (InvalidOperationException)
                {
                    //  Thrown if cannot get to service information - NOP
                }
                finally
                {
                    foreach (ServiceController aSvc in depSvcController)
                    {
                        aSvc.Close();
                    }
                }

                if (foundDep)
                {
                    // Append dependent services for service to XML string
                    PluginHelper.AppendStringData(kAttributeDependsOn,theServices, insertionPoint);
                }
            }
        }


        /// <summary>
        /// Each flag that is set adds its name followed by a space, so a combined type lists
        /// several names, for example "Win32OwnProcess InteractiveProcess ". An unmatched type
        /// gives an empty string.
        /// </summary>
        private void AppendServiceType(ServiceType servType, XmlElement insertionPoint)
        {
            String theData = "";

            if ((servType & ServiceType.Adapter) != 0)
            {
                theData = theData + "Adapter ";
            }

            if ((servType & ServiceType.FileSystemDriver) != 0)
            {
                theData = theData + "FileSystemDriver ";
            }
            if ((servType & ServiceType.KernelDriver) != 0)
            {
                theData = theData + "KernelDriver ";
            }
            if ((servType & ServiceType.RecognizerDriver) != 0)
            {
                theData = theData + "RecognizerDriver ";
            }
            if ((servType & ServiceType.InteractiveProcess) != 0)
            {
                theData = theData + "InteractiveProcess ";
            }
            if ((servType & ServiceType.Win32OwnProcess) != 0)
            {
                theData = theData + "Win32OwnProcess ";
            }
            if ((servType & ServiceType.Win32ShareProcess) != 0)
            {
                theData = theData + "Win32ShareProcess ";
            }

            PluginHelper.AppendStringData(kAttributeServiceType, theData, insertionPoint);
        }

        #endregion internal static methods
    }
}
