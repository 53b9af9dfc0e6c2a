/*
 * Byte and string helpers for message frames, plus a task-timeout helper and a timer-disposal
 * helper. Text is UTF-8 throughout, and booleans travel as the UTF-8 words "true" and "false".
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Evnefen {
    internal static class Extensions {
        static readonly byte[] trueBytes = Bytes("true");
        static readonly byte[] falseBytes = Bytes("false");

        public static byte[] Bytes(this string text) {
            return Encoding.UTF8.GetBytes(text);
        }

        public static string String(this byte[] bytes) {
            return Encoding.UTF8.GetString(bytes);
        }

        const int frameMaxLength = 500;
        const string lineFeedRegex = "[\n\u000b\u000c\r\u2028\u2029\u0085]";

        /// <summary>
        /// Frames longer than 500 bytes are cut to their first 500 bytes, have line breaks removed
        /// and get "..." appended, so log lines stay single and bounded. Shorter frames are
        /// returned unchanged.
        /// </summary>
        public static string FrameString(this byte[] frame) {
            if (frame.Length <= frameMaxLength) {
                return frame.String();
            }

            byte[] subFrame = new byte[frameMaxLength];
            Array.ConstrainedCopy(frame, 0, subFrame, 0, frameMaxLength);
            return Regex.Replace(subFrame.String(), lineFeedRegex, "") + "...";
        }

        public static string FrameString(this System.Collections.Generic.IEnumerable<byte[]> frames) {
            var result = new StringBuilder();
            foreach (byte[] frame in frames) {
                result.Append("[" + frame.FrameString() + "]");
            }

            return result.ToString();
        }

        /// <summary>
        /// Removes and returns the first element. An empty list throws, because frames[0] is out of
        /// range.
        /// </summary>
        public static T Pop<T>(this List<T> frames) {
            T frame = frames[0];
            frames.RemoveAt(0);
            return frame;
        }

        /// <summary>
        /// Reads alternating key and value frames. An odd trailing frame is dropped, and a repeated
        /// key throws from Dictionary.Add.
        /// </summary>
        public static Dictionary<string, byte[]> KeyValuePairs(this List<byte[]> frames) {
            var dictionary = new Dictionary<string, byte[]>();
            for (int i = 0; i + 1 < frames.Count; i += 2) {
                dictionary.Add(frames[i].String(), frames[i + 1]);
            }

            return dictionary;
        }

        public static byte[] Bytes(this bool value) {
            return value ? trueBytes : falseBytes;
        }

        /// <summary>
        /// Only an exact byte match with "true" or "false" is accepted. Anything else, including
        /// different casing, throws.
        /// </summary>
        public static bool Bool(this byte[] value) {
            if (value.IsEqual(trueBytes)) {
                return true;
            }

            if (value.IsEqual(falseBytes)) {
                return false;
            }

            throw new ArgumentException("Value is not bool: " + value.FrameString());
        }

        public static bool IsEqual(this byte[] array, byte[] other) {
            if (array.Length != other.Length) {
                return false;
            }

            for (int i = 0; i < array.Length; i++) {
                if (array[i] != other[i]) {
                    return false;
                }
            }

            return true;
        }

        public static byte[] Append(this byte[] array, byte[] other) {
            byte[] result = new byte[array.Length + other.Length];
            array.CopyTo(result, 0);
            other.CopyTo(result, array.Length);
            return result;
        }

        public static Task<bool> Before(this Task<bool> task, TimeSpan timeout, bool checkResult = true) {
            return task.Before(Task.Delay(timeout), checkResult);
        }

        /// <summary>
        /// Returns true only if task finishes before other and, when checkResult is set, its result
        /// is true. A task that finishes later keeps running; its result is simply not used.
        /// </summary>
        public static async Task<bool> Before(this Task<bool> task, Task other, bool checkResult = true) {
            return (await Task.WhenAny(task, other).ConfigureAwait(false) == task) &&
                   (!checkResult || task.Result);
        }

        /// <summary>
        /// Timer.Dispose(WaitHandle) signals the event once pending callbacks have finished. This
        /// waits up to timeout milliseconds for that. A null timer is a no-op.
        /// </summary>
        public static void DisposeWait(this Timer timer, int timeout) {
            if (timer == null) {
                return;
            }

            using (var evt = new ManualResetEvent(false)) {
                timer.Dispose(evt);
                evt.WaitOne(timeout);
            }
        }
    }
}
