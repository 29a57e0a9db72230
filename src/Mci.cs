using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Telekinesis
{
    /// <summary>
    /// Talks to the Windows MCI engine to play audio files (.wav) at a chosen
    /// volume - no extra DLLs needed (winmm.dll ships with Windows itself).
    /// </summary>
    internal static class Mci
    {
        // mciSendString accepts a free-form MCI command string.
        [DllImport("winmm.dll", EntryPoint = "mciSendStringA",
                   CharSet = CharSet.Ansi)]
        private static extern int mciSendString(string cmd,
            StringBuilder buf, int bufSize, IntPtr cb);

        /// <summary>
        /// Only failures write this; a later success never clears it.
        /// </summary>
        public static string LastError = null;

        private static int Send(string cmd)
        {
            try
            {
                var b = new StringBuilder(256);
                int r = mciSendString(cmd, b, b.Capacity, IntPtr.Zero);
                if (r != 0)
                    LastError = cmd + " -> " + r;
                return r;
            }
            catch (Exception e)
            {
                LastError = e.Message;
                // Any non-zero result counts as failure to callers.
                return -1;
            }
        }

        public static bool Open(string alias, string path, float volume)
        {
            // Closing first lets an alias be reused; when nothing is open under it, the failure is
            // ignored apart from LastError.
            Send("close " + alias);
            // The mpegvideo type plays .wav files too, and unlike waveaudio it takes setaudio.
            int r = Send($"open \"{path}\" type mpegvideo alias {alias}");
            if (r != 0) return false;
            // MCI volume is 0-1000.
            float clamped = volume;
            if (clamped < 0f) clamped = 0f;
            if (clamped > 1f) clamped = 1f;
            // A volume of 0.75 gives 750. The result is ignored, so Open still returns true if
            // this fails.
            Send($"setaudio {alias} volume to {(int)Math.Round(clamped * 1000f)}");
            return true;
        }

        public static bool Play(string alias)
        {
            // Non-"wait" play returns immediately instead of blocking until
            // the sample finishes.
            if (Send($"seek {alias} to start") != 0) return false;
            return Send($"play {alias}") == 0;
        }

        public static void Close(string alias)
        {
            Send("close " + alias);
        }
    }
}
