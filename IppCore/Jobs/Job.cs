/*
 * Models one print job and turns its fields into IPP attributes for protocol messages. Each
 * attribute property builds a fresh IppAttribute from the current field value on every read.
 * CreateAttributesDictionary gathers a fixed subset of those attributes into Attributes, and it
 * must be called again after fields change. Equality and hashing use only JobId and JobName.
 */
using System.Collections.Generic;
using IppCore.Core;
using IppCore.Helpers;
using IppCore.Jobs.Enums;

namespace IppCore.Jobs
{
  public class Job
  {
    public int JobId { get; set; }
    public string JobUri { get; set; }
    public string JobName { get; set; }
    public int JobImpressions { get; set; }
    public int JobImpressionsCompleted { get; set; }
    public string JobOriginatingUsername { get; set; }
    public JobState JobState { get; set; }
    public string JobStateReasons { get; set; }
    public int TimeAtCreation { get; set; }
    public int TimeAtProcessing { get; set; }
    public int TimeAtCompleted { get; set; }
    public int JobPrinterUpTime { get; set; }
    public string JobPrinterUri { get; set; }
    public string DocumentFormat { get; set; }
    public string OutputMode { get; set; }
    public long Copies { get; set; }
    public string Duplex { get; set; }
    public string PrintColorMode { get; set; }
    public string JobUuid { get; set; }

    /// <summary>
    /// Each attribute getter wraps its field in a one-element array before conversion, so every
    /// attribute carries exactly one value.
    /// </summary>
    public IppAttribute JobIdAttribute
    {
      get
      {
        return new IppAttribute(IppTag.Integer, "job-id",
          Utility.ConvertToByte(new int[] { JobId }));
      }
    }
    public IppAttribute JobUriAttribute { get { return new IppAttribute(IppTag.Uri, "job-uri", Utility.ConvertToByte(new string[] { JobUri })); } }
    public IppAttribute JobNameAttribute { get { return new IppAttribute(IppTag.NameWithoutLanguage, "job-name", Utility.ConvertToByte(new string[] { JobName })); } }
    /// <summary>
    /// JobImpressions is not read here. The attribute is sent with the NoValue tag and a single
    /// empty byte array as its value.
    /// </summary>
    public IppAttribute JobImpressionsAttribute { get { return new IppAttribute(IppTag.NoValue, "job-impressions", new byte[][] { new byte[] { } }); } }
    /// <summary>
    /// This works the same way as JobImpressionsAttribute and ignores JobImpressionsCompleted.
    /// </summary>
    public IppAttribute JobImpressionsCompletedAttribute { get { return new IppAttribute(IppTag.NoValue, "job-impressions-completed", new byte[][] { new byte[] { } }); } }
    public IppAttribute JobOriginatingUsernameAttribute { get { return new IppAttribute(IppTag.NameWithoutLanguage, "job-originating-user-name", Utility.ConvertToByte(new string[] { JobOriginatingUsername })); } }
    public IppAttribute JobStateAttribute { get { return new IppAttribute(IppTag.Enum, "job-state", Utility.ConvertToByte(new int[] { (int)JobState })); } }
    public IppAttribute JobStateReasonsAttribute { get { return new IppAttribute(IppTag.Keyword, "job-state-reasons", Utility.ConvertToByte(new string[] { JobStateReasons })); } }
    public IppAttribute TimeAtCreationAttribute { get { return new IppAttribute(IppTag.Integer, "time-at-creation", Utility.ConvertToByte(new int[] { TimeAtCreation })); } }
    public IppAttribute TimeAtProcessingAttribute { get { return new IppAttribute(IppTag.Integer, "time-at-processing", Utility.ConvertToByte(new int[] { TimeAtProcessing })); } }
    public IppAttribute TimeAtCompletedAttribute { get { return new IppAttribute(IppTag.Integer, "time-at-completed", Utility.ConvertToByte(new int[] { TimeAtCompleted })); } }
    public IppAttribute JobPrinterUpTimeAttribute { get { return new IppAttribute(IppTag.Integer, "job-printer-up-time", Utility.ConvertToByte(new int[] { JobPrinterUpTime })); } }
    public IppAttribute JobPrinterUriAttribute { get { return new IppAttribute(IppTag.Uri, "job-printer-uri", Utility.ConvertToByte(new string[] { JobPrinterUri })); } }
    public IppAttribute DocumentFormatAttribute { get { return new IppAttribute(IppTag.MimeMediaType, "document-format", Utility.ConvertToByte(new string[] { DocumentFormat })); } }
    public IppAttribute JobUuidAttribute { get { return new IppAttribute(IppTag.Uri, "job-uuid", Utility.ConvertToByte(new string[] { JobUuid })); } }

    /// <summary>
    /// Stores a snapshot of twelve attributes, built from the field values at the time of the call.
    /// JobPrinterUri, DocumentFormat and JobUuid have attribute properties but are left out.
    /// OutputMode, Copies, Duplex and PrintColorMode have no attribute properties at all.
    /// </summary>
    public void CreateAttributesDictionary()
    {
      this.Attributes = new List<IppAttribute>
      {
        JobIdAttribute,JobImpressionsAttribute, JobImpressionsCompletedAttribute, JobNameAttribute,
        JobOriginatingUsernameAttribute, JobPrinterUpTimeAttribute, JobStateAttribute, JobStateReasonsAttribute,
        JobUriAttribute, TimeAtCompletedAttribute, TimeAtProcessingAttribute, TimeAtCreationAttribute
      };
    }

    /// <summary>
    /// This stays null until CreateAttributesDictionary runs, and later field changes do not update
    /// it.
    /// </summary>
    public List<IppAttribute> Attributes { get; set; }

    /// <summary>
    /// Two jobs count as equal when JobId and JobName match, whatever their other fields hold. A
    /// null JobName equals only another null JobName.
    /// </summary>
    protected bool Equals(Job other)
    {
      return JobId == other.JobId && string.Equals(JobName, other.JobName);
    }

    public override bool Equals(object obj)
    {
      if (ReferenceEquals(null, obj)) return false;
      if (ReferenceEquals(this, obj)) return true;
      // An exact type match is required, so a subclass instance never equals a plain Job with the
      // same id and name.
      if (obj.GetType() != this.GetType()) return false;
      return Equals((Job) obj);
    }

    public override int GetHashCode()
    {
      unchecked
      {
        // Unchecked lets JobId*397 wrap on overflow instead of throwing. For example, JobId 5 with
        // a null JobName gives 1985 XOR 0, which is 1985.
        return (JobId*397) ^ (JobName != null ? JobName.GetHashCode() : 0);
      }
    }
  }
}
