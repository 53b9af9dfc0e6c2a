/*
 * Castle typed-factory selector that picks the analyzer component name from the job languages,
 * passed as the factory method's first argument, which must be a List<JobLanguage>. XPS wins: a
 * list with both PDF and XPS gives "JobReceiver.OtherAnalyzer". PCLm or PDF alone gives
 * "JobReceiver.PostScriptPdfAnalyzer", and anything else gives "JobReceiver.PclXpsAnalyzer".
 */
using Castle.Core;
using Castle.DynamicProxy;
using Contracts;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace JobReceiver
{
    public class JobAnalyzerSelector : Castle.Facilities.TypedFactory.DefaultTypedFactoryComponentSelector
    {
        protected override string GetComponentName(MethodInfo method, object[] arguments)
        {
            List<JobLanguage> jobLanguages = (List<JobLanguage>)arguments[0];

            string analyzerName = "PclXpsAnalyzer";

            if (jobLanguages.Contains(JobLanguage.XPS))
            {
                analyzerName = "OtherAnalyzer";
            }
            else if (jobLanguages.Contains(JobLanguage.PCLm) || jobLanguages.Contains(JobLanguage.PDF))
            {
                analyzerName = "PostScriptPdfAnalyzer";
            }

            return "JobReceiver." + analyzerName;
        }
    }
}
