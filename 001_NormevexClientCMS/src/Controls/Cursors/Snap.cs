using System;

namespace Normevex.Client.CMS.Controls.Cursors
{
    /// <summary>
    /// The snap label a segment cursor puts on the selected segment.
    /// </summary>
    public static class Snap
    {
        /// <summary>
        /// A new Guid per process: it tells snap labels apart from other cursor labels within one
        /// run and must not be persisted.
        /// </summary>
        public static readonly Guid SnapType = Guid.NewGuid();
    }
}
