/*
 * Carries one upload progress report: percentage, key, hash, file name, finished and success
 * flags, and a message. Speed and remaining time are kept both as raw numbers and as display
 * strings.
 */
using System;

namespace JalviRix.bean
{
    public class HWFileUploadProgress
    {
        /// <summary>
        /// The display strings start as "0K/s" and "--", so a report shown before they are set
        /// still has text.
        /// </summary>
        public HWFileUploadProgress()
        {
            Speed2Show = "0K/s";
            RemainTime2Show = "--";
        }

        public int ProgressPercentage { get; set; }

        public String Hash { get; set; }

        public String Key { get; set; }

        public String Filename { get; set; }

        public Boolean IsFinished { get; set; }

        public Boolean IsSuccess { get; set; }

        public String Message { get; set; }

        public String Speed2Show { get; set; }

        public String RemainTime2Show { get; set; }

        public long Speed { get; set; }

        public long RemainTime { get; set; }
    }
}
