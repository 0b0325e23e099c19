/*
 * Keeps the same pair of constructor-held resource accessors as the plain shared-resource base,
 * but derives from the writer-based extractor base and has no missing-key error helpers.
 */
using System.Resources;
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
    public abstract class PluginXmlWriterWithSharedResource : AbstractDataExtractorPluginWithWriter
    {
        protected readonly SharedResAccessor   itsSharedResource;
        protected readonly PluginAddInfoAccessor itsAddInfoResource;

        /// <summary>
        /// Both accessors go into readonly fields, so subclasses cannot replace them after
        /// construction.
        /// </summary>
        public PluginXmlWriterWithSharedResource(SharedResAccessor resource, PluginAddInfoAccessor addInfoResource)
        {
            this.itsSharedResource  = resource;
            this.itsAddInfoResource = addInfoResource;
        }
    }
}
