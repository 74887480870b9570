using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace CysaLin.Services
{
    /// <summary>
    /// Builds the ffmpeg jobs of the media tools. Every stage asks ffmpeg for key=value progress on
    /// stdout (-progress pipe:1), which FfmpegService reads.
    /// </summary>
    internal static class MediaJobFactory
    {
        private const string Common = "-y -hide_banner -nostdin -progress pipe:1 -nostats ";

        /// <summary>
        /// Wraps a path in double quotes for a process argument string.
        /// </summary>
        public static string Quote(string path)
        {
            return "\"" + (path ?? string.Empty).Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// The first audio track, encoded for the output's extension (.mp3, .m4a, .wav or .flac).
        /// </summary>
        public static MediaJob Extract(string input, string output)
        {
            string codec;
            switch (Path.GetExtension(output).ToLowerInvariant())
            {
                case ".m4a": codec = "-c:a aac -b:a 192k"; break;
                case ".wav": codec = "-c:a pcm_s16le"; break;
                case ".flac": codec = "-c:a flac"; break;
                default: codec = "-c:a libmp3lame -q:a 2"; break;
            }
            return Job("提取音频", Common + "-i " + Quote(input) + " -map 0:a:0 -vn " + codec + " " + Quote(output), output, input);
        }

        /// <summary>
        /// The picture and sound copied into the output's container without re-encoding.
        /// </summary>
        public static MediaJob Remux(string input, string output)
        {
            return Job("转换格式", Common + "-i " + Quote(input) + " -map 0:v -map 0:a? -c copy " + Quote(output), output, input);
        }

        /// <summary>
        /// The picture of the video with the sound of the audio file, as long as the shorter. The
        /// sound is encoded as Opus for WebM, which holds no AAC, and as AAC otherwise.
        /// </summary>
        public static MediaJob AudioVideoMerge(string video, string audio, string output)
        {
            string codec = string.Equals(Path.GetExtension(output), ".webm", StringComparison.OrdinalIgnoreCase) ? "libopus" : "aac";
            return Job("音视频合并", Common + "-i " + Quote(video) + " -i " + Quote(audio) + " -map 0:v:0 -map 1:a:0 -c:v copy -c:a " + codec + " -b:a 192k -shortest " + Quote(output), output, video);
        }

        /// <summary>
        /// The part from start to end, re-encoded so that it begins exactly at start.
        /// </summary>
        public static MediaJob Cut(string input, string output, TimeSpan start, TimeSpan end)
        {
            var job = Job("视频剪切", Common + "-ss " + Seconds(start) + " -i " + Quote(input) + " -t " + Seconds(end - start) +
                " -map 0:v -map 0:a? -c:v libx264 -preset veryfast -crf 20 -pix_fmt yuv420p -c:a aac -b:a 192k " + Quote(output), output, null);
            job.Stages[0].ExpectedDuration = end - start;
            return job;
        }

        /// <summary>
        /// The videos one after another. Quick copies the streams through a concat list, which
        /// needs videos of the same encoding; compatible re-encodes each to 1280×720 first.
        /// </summary>
        public static MediaJob VideoMerge(IList<string> inputs, string output, bool compatible)
        {
            MediaJob job;
            if (compatible)
            {
                var filter = new StringBuilder();
                for (int i = 0; i < inputs.Count; i++)
                    filter.AppendFormat(CultureInfo.InvariantCulture, "[{0}:v:0]scale=1280:720:force_original_aspect_ratio=decrease,pad=1280:720:(ow-iw)/2:(oh-ih)/2,setsar=1,fps=30,format=yuv420p[v{0}];[{0}:a:0]aresample=48000,aformat=channel_layouts=stereo[a{0}];", i);
                filter.Append(string.Concat(Enumerable.Range(0, inputs.Count).Select(i => "[v" + i + "][a" + i + "]")));
                filter.Append("concat=n=" + inputs.Count + ":v=1:a=1[v][a]");
                job = Job("兼容合并", Common + string.Concat(inputs.Select(input => "-i " + Quote(input) + " ")) + "-filter_complex " + Quote(filter.ToString()) +
                    " -map [v] -map [a] -c:v libx264 -preset veryfast -crf 20 -c:a aac -b:a 192k " + Quote(output), output, null);
            }
            else
            {
                Directory.CreateDirectory(AppSettings.GetTemporaryRoot());
                var list = Path.Combine(AppSettings.GetTemporaryRoot(), "concat-" + Guid.NewGuid().ToString("N") + ".txt");
                // The concat demuxer reads 'quoted' paths, with a quote inside written as '\''.
                File.WriteAllLines(list, inputs.Select(input => "file '" + Path.GetFullPath(input).Replace("'", "'\\''") + "'"), new UTF8Encoding(false));
                job = Job("快速合并", Common + "-f concat -safe 0 -i " + Quote(list) + " -map 0:v -map 0:a? -c copy " + Quote(output), output, null);
                job.TemporaryFiles.Add(list);
            }
            job.Stages[0].ProgressInputs.AddRange(inputs);
            return job;
        }

        private static MediaJob Job(string name, string arguments, string output, string progressInput)
        {
            var job = new MediaJob();
            job.Stages.Add(new JobStage { Name = name, Arguments = arguments, ProgressInput = progressInput });
            job.OutputFiles.Add(output);
            return job;
        }

        private static string Seconds(TimeSpan value)
        {
            return value.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture);
        }
    }
}
