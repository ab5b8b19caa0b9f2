/*
 * Defines the shape of a profile XML document for XmlSerializer: its shares, file mask and
 * templates, down to each pattern and its supporting evidence. Elements carry their property names
 * unless an XmlElement attribute renames them. Lists marked with that attribute appear as repeated
 * elements with no wrapping element.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace XMLManager
{
    /// <summary>
    /// A classification profile: the shares to watch, the file mask and the templates of patterns.
    /// </summary>
    [XmlRoot("profile")]
    public class Profile
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string AgentHost { get; set; }
        /// <summary>
        /// This Checksum is a number, unlike Pattern.Checksum, which names an algorithm.
        /// </summary>
        public long Checksum { get; set; }
        public string ProfileChecksum { get; set; }
        public int ClassifyNow { get; set; }
        public string DistributedClassifier { get; set; }
        public string LastScanStartTime { get; set; }
        public string LastScanEndTime { get; set; }
        public string LastScanStatus { get; set; }
        public string LastScanError { get; set; }
        public int ShowRegexCount { get; set; }
        public string OTFErrorString { get; set; }
        public long OTFErrorChecksum { get; set; }
        public Dataset Dataset { get; set; }
        public FileMask FileMask { get; set; }
        public Templates Templates { get; set; }
    }

    public class Dataset
    {
        public string Component { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// Each Sharefolder element becomes one entry, in document order.
        /// </summary>
        [XmlElement("Sharefolder")]
        public List<Sharefolder> Sharefolders { get; set; }
    }

    public class Sharefolder
    {
        public string Server { get; set; }
        public string FolderPath { get; set; }
    }

    public class FileMask
    {
        public string Mode { get; set; }
        public int OCREnabled { get; set; }
        public long FileSizeLimit { get; set; }
        public Masks Masks { get; set; }
    }

    public class Masks
    {
        [XmlElement("FileType")]
        public List<string> FileTypes { get; set; }
    }

    public class Templates
    {
        [XmlElement("Template")]
        public List<Template> TemplateList { get; set; }
    }

    public class Template
    {
        public string Name { get; set; }
        public Tags Tags { get; set; }
    }

    public class Tags
    {
        [XmlElement("Tag")]
        public List<Tag> TagList { get; set; }
    }

    public class Tag
    {
        public Patterns Patterns { get; set; }
    }

    /// <summary>
    /// Patterns serialise as the tagging string of a file: root patterns, items pattern (see ReplaceTag).
    /// </summary>
    [XmlRoot("patterns")]
    public class Patterns
    {
        [XmlElement("pattern")]
        public List<Pattern> PatternList { get; set; }
    }

    public class Pattern
    {
        /// <summary>
        /// These lower-case element names must match exactly, because XML names are case-sensitive;
        /// an element spelled Name would be skipped and this property left null.
        /// </summary>
        [XmlElement("name")]
        public string Name { get; set; }
        [XmlElement("risklevel")]
        public string RiskLevel { get; set; }
        [XmlElement("matchcount")]
        public int MatchCount { get; set; }
        public string Confidence { get; set; }
        [XmlElement("monetaryvalue")]
        public string MonetaryValue { get; set; }
        public string Templates { get; set; }
        public string Type { get; set; }
        public string SearchType { get; set; }
        public string SearchFor { get; set; }
        /// <summary>
        /// Names the algorithm that FalsePositive.ValidateCheckSum applies, where only luhn is
        /// recognised.
        /// </summary>
        public string Checksum { get; set; }
        public SupportEvidence supportEvidence { get; set; }
    }

    public class SupportEvidence
    {
        public int Enabled { get; set; }
        /// <summary>
        /// The number of characters on each side of a match that the support-evidence checks
        /// search.
        /// </summary>
        public int Proximity { get; set; }
        public KeywordsPlusList KeywordsPlusList { get; set; }
        public KeywordsMinusList KeywordsMinusList { get; set; }
    }

    public class KeywordsPlusList
    {
        /// <summary>
        /// The lists start empty, so a profile without these elements still yields empty lists.
        /// Unlike the XmlElement lists, each serialises as a wrapper element holding one string
        /// element per entry.
        /// </summary>
        public List<string> Keyword { get; set; } = new List<string>();
        public List<string> Regex { get; set; } = new List<string>();
    }

    public class KeywordsMinusList
    {
        public List<string> Keyword { get; set; } = new List<string>();
    }
}
