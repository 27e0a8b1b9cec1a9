// Replacement for the EmguFFmpeg library, which no registry serves. It holds only the members that
// CALVOBEX.Video.cFrameExtractor calls, and hands the real work on to Debian's ffprobe (the facts
// of the streams and of the format) and ffmpeg (the frame decoded at the sought position).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using FFmpeg.AutoGen;

namespace EmguFFmpeg
{
    public class MediaReader : IEnumerable<MediaStream>, IDisposable
    {
        private const int Timeout = 60000;
        private readonly string input;
        private readonly List<MediaStream> streams = new List<MediaStream>();
        private readonly MediaStream video;
        private readonly MediaStream audio;
        private TimeSpan position;
        private int positionStream;

        /// <summary>
        /// Reads the file's facts with ffprobe; a missing file or one that isn't a media file
        /// throws with ffprobe's message.
        /// </summary>
        public MediaReader(string url, object format = null, object options = null)
        {
            input = "\"file:" + url.Replace("\"", "\\\"") + "\"";
            // ffprobe's flat output has one key=value line a fact, e.g. streams.stream.0.width=320.
            var facts = Encoding.UTF8.GetString(Run("ffprobe", "-v error -of flat -show_entries stream=index,codec_type,codec_name,bit_rate,width,height,avg_frame_rate:format=duration " + input))
                .Split('\n').Where(a => a.Contains("=")).ToDictionary(a => a.Substring(0, a.IndexOf('=')), a => a.Substring(a.IndexOf('=') + 1).Trim().Trim('"'));
            for (int i = 0; facts.ContainsKey("streams.stream." + i + ".index"); i++)
            {
                string prefix = "streams.stream." + i + ".";
                streams.Add(new MediaStream(name => facts.TryGetValue(prefix + name, out string value) ? value : ""));
            }
            Duration = TimeSpan.FromSeconds(ToDouble(facts.TryGetValue("format.duration", out string duration) ? duration : ""));
            video = streams.FirstOrDefault(a => a.Codec.AVCodecContext.codec_type == AVMediaType.AVMEDIA_TYPE_VIDEO);
            audio = streams.FirstOrDefault(a => a.Codec.AVCodecContext.codec_type == AVMediaType.AVMEDIA_TYPE_AUDIO);
        }

        public TimeSpan Duration { get; }
        public string VideoCodecName => video?.CodecName;
        public long VideoBitRate => video?.BitRate ?? 0;
        public string AudioCodecName => audio?.CodecName;
        public long AudioBitRate => audio?.BitRate ?? 0;
        public double FrameRate => video?.FrameRate ?? 0;
        public Size Size => video?.Size ?? Size.Empty;

        public MediaStream this[int index] => streams.First(a => a.Index == index);

        public void Seek(TimeSpan position, int streamIndex)
        {
            this.position = position;
            positionStream = streamIndex;
        }

        /// <summary>
        /// Yields one packet: the first frame of the sought stream at the sought position,
        /// decoded by ffmpeg as a 24 bpp BMP. Nothing is yielded past the end of the stream.
        /// </summary>
        public IEnumerable<MediaPacket> ReadPacket()
        {
            byte[] bmp = Run("ffmpeg", "-nostdin -v error -ss " + position.TotalSeconds.ToString("0.000", CultureInfo.InvariantCulture) + " -i " + input +
                " -map 0:" + positionStream + " -frames:v 1 -f image2pipe -c:v bmp -pix_fmt bgr24 -");
            if (bmp.Length > 0)
                yield return new MediaPacket(positionStream, bmp);
        }

        public IEnumerator<MediaStream> GetEnumerator() => streams.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }

        internal static double ToDouble(string value)
        {
            // Frame rates come as a fraction such as 30000/1001; "0/0" and "N/A" give 0.
            string[] parts = value.Split('/');
            double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double result);
            if (parts.Length == 2 && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double divisor))
                result = divisor == 0 ? 0 : result / divisor;
            return result;
        }

        private static byte[] Run(string program, string arguments)
        {
            var start = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process process = Process.Start(start))
            using (var output = new MemoryStream())
            {
                Task copy = process.StandardOutput.BaseStream.CopyToAsync(output);
                Task<string> error = process.StandardError.ReadToEndAsync();
                if (!process.WaitForExit(Timeout))
                {
                    process.Kill();
                    throw new TimeoutException(program + " did not finish within " + Timeout / 1000 + " s.");
                }
                copy.Wait();
                if (process.ExitCode != 0)
                    throw new Exception(error.Result.Trim());
                return output.ToArray();
            }
        }
    }

    public class MediaStream
    {
        internal MediaStream(Func<string, string> fact)
        {
            Index = int.Parse(fact("index"));
            bool known = Enum.TryParse("AVMEDIA_TYPE_" + fact("codec_type").ToUpperInvariant(), out AVMediaType type);
            Codec = new MediaCodec(new AVCodecContext { codec_type = known ? type : AVMediaType.AVMEDIA_TYPE_UNKNOWN });
            CodecName = fact("codec_name");
            BitRate = (long)MediaReader.ToDouble(fact("bit_rate"));
            FrameRate = MediaReader.ToDouble(fact("avg_frame_rate"));
            Size = new Size((int)MediaReader.ToDouble(fact("width")), (int)MediaReader.ToDouble(fact("height")));
        }

        public int Index { get; }
        public MediaCodec Codec { get; }
        internal string CodecName { get; }
        internal long BitRate { get; }
        internal double FrameRate { get; }
        internal Size Size { get; }

        public IEnumerable<MediaFrame> ReadFrame(MediaPacket packet)
        {
            if (packet.StreamIndex == Index)
                yield return new VideoFrame(packet.Data);
        }
    }

    public class MediaCodec
    {
        internal MediaCodec(AVCodecContext context) { AVCodecContext = context; }
        public AVCodecContext AVCodecContext { get; }
    }
}
