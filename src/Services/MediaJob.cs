using System;
using System.Collections.Generic;

namespace CysaLin.Services
{
    /// <summary>
    /// One FFmpeg task: stages run in order, the files it writes, and the temporary files removed
    /// afterwards.
    /// </summary>
    internal sealed class MediaJob
    {
        public List<JobStage> Stages { get; } = new List<JobStage>();
        public List<string> OutputFiles { get; } = new List<string>();
        public List<string> TemporaryFiles { get; } = new List<string>();
    }

    /// <summary>
    /// One ffmpeg run. Weight is its share of the progress bar; without ExpectedDuration the
    /// length of ProgressInput and ProgressInputs is probed.
    /// </summary>
    internal sealed class JobStage
    {
        public string Name { get; set; }
        public string Arguments { get; set; }
        public double Weight { get; set; } = 1;
        public TimeSpan? ExpectedDuration { get; set; }
        public string ProgressInput { get; set; }
        public List<string> ProgressInputs { get; } = new List<string>();
    }

    internal sealed class JobProgress
    {
        public int Percent { get; set; }
        public string Stage { get; set; }
        public string Detail { get; set; }
    }

    internal sealed class JobResult
    {
        public bool Success { get; set; }
        public bool Cancelled { get; set; }
        public string ErrorMessage { get; set; }
        public string TechnicalDetails { get; set; }
        public TimeSpan Elapsed { get; set; }
        public List<string> OutputFiles { get; set; } = new List<string>();
    }

    internal sealed class MediaInfo
    {
        public TimeSpan Duration { get; set; }
        public bool HasAudio { get; set; }
        public bool HasVideo { get; set; }
    }
}
