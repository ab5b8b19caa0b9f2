/*
 * Builds test inputs shaped like a saved profile. Encrypt AES-encrypts text with a Base64 key and
 * IV and returns Base64. Pattern wraps one search term, encrypting its text under the pattern key.
 * Profile assembles a full Profile with one share, one template and four patterns.
 * SqlServerFixture also uses the password key pair, so the same encrypted secret appears in its
 * DatabaseInfo and dbinfo.dat.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using XMLManager;

namespace RealTimeServer.Tests
{
    /// <summary>
    /// A profile as the product's console writes it: encrypted password and "Default" patterns.
    /// </summary>
    internal static class Samples
    {
        /// <summary>
        /// Encrypt decodes each key and IV with Convert.FromBase64String, so each must stay valid
        /// Base64 of a length AES accepts, or CreateEncryptor throws.
        /// </summary>
        public const string PatternKey = "Dv8mjSw3JJw2WzEAI9JCLiVkFVyo/rYIWOg0h9Wj21s=";
        public const string PatternIV = "6ASWtvIKdzsXN5p1XCDVSg==";
        /// <summary>
        /// Encrypts the Dataset password here and database passwords in SqlServerFixture; anything
        /// that reads them back must decrypt with this same pair.
        /// </summary>
        public const string PasswordKey = "VNG6kVcU3xi+XmGItsLp6jCSShmyoorlqtNOjA2ZTUT=";
        public const string PasswordIV = "m88uQ+uXtbEIpbKYuHJsAJ==";

        public static string Encrypt(string plain, string key, string iv)
        {
            // Aes.Create defaults to CBC mode with PKCS7 padding, so even an empty input yields
            // one full 16-byte block.
            using (Aes aes = Aes.Create())
            using (ICryptoTransform encryptor = aes.CreateEncryptor(Convert.FromBase64String(key), Convert.FromBase64String(iv)))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(plain);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(bytes, 0, bytes.Length));
            }
        }

        /// <summary>
        /// SearchType is always Default and MonetaryValue always 10; checksum and evidence stay
        /// null unless given, as they do for every pattern here except Credit Card.
        /// </summary>
        public static Pattern Pattern(string name, string type, string searchFor, string risk, string checksum = null, SupportEvidence evidence = null)
        {
            return new Pattern { Name = name, Type = type, SearchType = "Default", SearchFor = Encrypt(searchFor, PatternKey, PatternIV), RiskLevel = risk, MonetaryValue = "10", Checksum = checksum, supportEvidence = evidence };
        }

        public static Profile Profile(string component, string server, string folder)
        {
            // Evidence for the card pattern: proximity 30, plus keyword visa and minus keyword
            // sample, written into the profile even though Enabled is 0.
            SupportEvidence cardEvidence = new SupportEvidence { Enabled = 0, Proximity = 30 };
            cardEvidence.KeywordsPlusList = new KeywordsPlusList { Keyword = new List<string> { "visa" } };
            cardEvidence.KeywordsMinusList = new KeywordsMinusList { Keyword = new List<string> { "sample" } };
            List<Pattern> patterns = new List<Pattern>
            {
                Pattern("US SSN", "Regular Expression", @"\d{3}-\d{2}-\d{4}", "5"),
                Pattern("Credit Card", "Regular Expression", @"\d{4} \d{4} \d{4} \d{4}", "8", "luhn", cardEvidence),
                Pattern("Project Falcon", "String", "project falcon", "3"),
                Pattern("ACME", "Case Sensitive String", "ACME", "2"),
            };
            // Name is Finance, which tests rely on when they write and read Finance.xml;
            // component, server and folder become the Dataset's single share, and the file types
            // mix *.ext, .ext and bare ext spellings.
            return new Profile
            {
                Name = "Finance", Description = "", AgentHost = "agent1", Checksum = 1, ProfileChecksum = "PC1", DistributedClassifier = "agent1",
                LastScanStartTime = "", LastScanEndTime = "", LastScanStatus = "", LastScanError = "", OTFErrorString = "",
                Dataset = new Dataset { Component = component, Username = @"CORP\svc", Password = Encrypt("secret", PasswordKey, PasswordIV), Sharefolders = new List<Sharefolder> { new Sharefolder { Server = server, FolderPath = folder } } },
                FileMask = new FileMask { Mode = "Include Selected", Masks = new Masks { FileTypes = new List<string> { "*.docx", ".xlsx", "pptx", "odt", "txt", "pdf", "csv", "png", "" } } },
                Templates = new Templates { TemplateList = new List<Template> { new Template { Name = "PII", Tags = new Tags { TagList = new List<Tag> { new Tag { Patterns = new Patterns { PatternList = patterns } } } } } } },
            };
        }
    }
}
