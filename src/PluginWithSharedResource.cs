/*
 * Base for extractor plugins that keeps two resource accessors given at construction and offers
 * helpers that record a missing registry key as an error in the output XML. Both helpers fill the
 * {0} of the shared "SH:keyDoesNotExist" format with the key. One adds a new category node that
 * carries the error, and the other only sets an error attribute on an existing node.
 */
using System.Resources;
using System.Xml;
using System.Text;
using System.ServiceProcess;
using Microsoft.Win32;

using Pelvevel.Diff.LoggableInterface;
using Pelvevel.Diff.PluginInterface;
using Pelvevel.Diff.ProgressStatus;
using Pelvevel.Diff.PluginUtil;
using Pelvevel.Diff.Util;
using Pelvevel.Diff.SharedResources;

namespace Pelvevel.Diff.Collector
{
    /// <summary>
    /// Unlike previous plugin architecture, abstract class won't implement gathering
    /// data for descedent; it only provides supporting functions.
    /// </summary>
    public abstract class PluginWithSharedResource : AbstractDataExtractorPlugin
    {
        protected readonly SharedResAccessor itsSharedResource;
        protected readonly PluginAddInfoAccessor  itsAddInfoResource;

        public PluginWithSharedResource(SharedResAccessor resource, PluginAddInfoAccessor addInfoResource)
        {
            this.itsSharedResource  = resource;
            this.itsAddInfoResource = addInfoResource;
        }

        /// <summary>
        /// Adds a child category named elementName that holds the message, so the error appears as
        /// its own entry under nodeToAppendTo.
        /// </summary>
        protected void AppendCategoryKeyDoesnotExistError(string elementName, string key, XmlElement nodeToAppendTo)
        {
            string format;
            string errorMessage;
            
            format       = itsSharedResource.GetString("SH:keyDoesNotExist");
            errorMessage = string.Format(format, key);
            PluginHelper.AppendCategoryNodeWithError(elementName, errorMessage, nodeToAppendTo);
        }

        /// <summary>
        /// Marks nodeToAppendTo itself with the error instead of adding a child.
        /// </summary>
        protected void AddKeyDoesnotExistErrorAttribute(string key, XmlElement nodeToAppendTo)
        {
            string format;
            string errorMessage;
            
            format        = itsSharedResource.GetString("SH:keyDoesNotExist");
            errorMessage  = string.Format(format, key);
            PluginHelper.AppendErrorAttribute(errorMessage, nodeToAppendTo);
        }
    }
}
