/*
 * Plain settable data holder for one waveform's continuity summary: its identity and asset path, a
 * sync flag, a range count, and the longest and shortest range lengths in seconds with a waveform
 * count for each.
 */
using Normevex.Client.ViewModels;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Interfaces;
using Normevex.Core.Service;
using System;

namespace Normevex.Client.CMS.ViewModels
{
    public class WaveformContinutityInformation
    {
        public int Index { get; set; }

        public Guid Id { get; set; } // Waveform Id

        public string AssetPath { get; set; }

        public bool IsSync { get; set; }

        public int RangeCount { get; set; }

        public double LongestRangeInSeconds { get; set; }

        public int LongestRangeWaveformCount { get; set; }

        public double ShortestRangeInSeconds { get; set; }

        public int ShortestRangeWaveformCount { get; set; }
    }
}
