/*
 * Contract for turning a raw job byte buffer, along with its detected job languages, into a
 * Driver.
 */
using System.Collections.Generic;
using Contracts;
using JobReceiver.LanguageDetection;
using NLog;
using NLog.Fluent;

namespace JobReceiver
{
    interface IDriverParser
    {
        Driver Parse(byte[] buffer, List<JobLanguage> jobLanguages);
    }
}
