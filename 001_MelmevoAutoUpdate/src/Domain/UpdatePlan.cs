/*
 * Immutable check result: a product, the packages to install and a restart flag.
 */
using System.Collections.Generic;

namespace Melmevo.AutoUpdate.Domain
{
    public sealed record UpdatePlan(
        ProductDefinition Product,
        IReadOnlyList<Package> ToInstall,
        bool RequiresRestart)
    {
        /// <summary>
        /// An empty list means no updates.
        /// </summary>
        public bool HasUpdates => ToInstall.Count > 0;
    }
}
