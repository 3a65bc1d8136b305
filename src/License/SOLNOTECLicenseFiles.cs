/*
 * Builds and reads back the names of license entry and flag files, and wraps the few file
 * operations the license code needs. A name packs key, sku, id, version and bundle, with '~'
 * between them. entryName() and freeName() clean each part, and parse() splits a name back into a
 * SkuKey. Every file operation catches its own errors, reports them through onException, and
 * returns an empty or false result instead of throwing. The driver version and license setting
 * come from a JSON resource embedded in the driver assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

using SOLNOTEC.Support;

namespace SOLNOTEC.License
{
    public static class SOLNOTECLicenseFiles
    {
        public static Action<string> onConsole;
        public static Action<string, Exception> onException;

        // make sure all folders exist
        public static void ensureDirs()
        {
            if (onConsole != null) { onConsole("SOLNOTEC_Files:ensureDirs()"); }
            try
            {
                // The folders are made in turn, so a failure skips the folders after it.
                SOLNOTECFile.EnsureDirectory(SOLNOTECLicensePaths.cLicFileRoot);
                SOLNOTECFile.EnsureDirectory(SOLNOTECLicensePaths.cSFlagRoot);
                SOLNOTECFile.EnsureDirectory(SOLNOTECLicensePaths.cFFlagRoot);
            }
            catch (Exception e)
            {
                if (onException != null) { onException("SOLNOTEC_Files:" + "ensureDirs()", e); }
            }
        }

        // takes the files out of the folder
        public static void clearFolder(string folder)
        {
            if (onConsole != null) { onConsole("SOLNOTEC_Files:" + "clearFolder(" + folder); }
            try
            {
                // A file that fails to delete is reported by delete() and the loop goes on; only a
                // failed listing stops it.
                foreach (string name in SOLNOTECFile.List(folder, "*"))
                {
                    delete(folder, name);
                }
            }
            catch (Exception e)
            {
                if (onException != null) { onException("SOLNOTEC_Files:" + "clearFolder()", e); }
            }
        }

        public static string entryName(string sku, string key, string id="", string version="", string bundle="")
        {
            if (onConsole != null) { onConsole("SOLNOTEC_Files:" + "entryName(" + sku + ":" + id + ":" + version + ":" + bundle); }
            // fileKey() cleans the key first, so an empty key names a free entry and a malformed
            // key is marked invalid.
            return createFileName(fileKey(key), sku, id, version, bundle);
        }

        private static string createFileName(string fk, string sk, string fi, string fv, string fb)
        {
            if (onConsole != null) { onConsole("SOLNOTEC_Files:" + "cname(" + sk + ":" + fi + ":" + fv + ":" + fb); }

            // Key and sku are always present; the later parts are added only up to the last one
            // that is set.
            string skKeyPart = string.Format("{0}{1}{2}", fk, '~', sk);
            string skIdPart = fileId(fi);      
            string skVersPart = fileVersion(fv);
            // A bundle that is not in the known list is dropped.
            string skBundPart = isBundle(fb) ? fb : string.Empty;
            
            // Empty inner parts stay as empty fields so parse() finds each part in its place: key
            // "AB", sku "s1", no id and version "2.0" give "AB~s1~~2.0".
            if (skBundPart != string.Empty) { return string.Format("{0}{1}{2}{3}{4}{5}{6}", skKeyPart, '~', skIdPart, '~', skVersPart, '~', skBundPart); }
            if (skVersPart != string.Empty) { return string.Format("{0}{1}{2}{3}{4}", skKeyPart, '~', skIdPart, '~', skVersPart); }
            if (skIdPart != string.Empty) { return string.Format("{0}{1}{2}", skKeyPart, '~', skIdPart); }
            return skKeyPart;
        }

        public static string fileVersion(string version)
        {
            if (onConsole != null) { onConsole("SOLNOTEC_Files:" + "fileVersion()"); }
            string kept = string.Empty;
            string clean = (version ?? string.Empty).Trim();
            for (int i = 0; i < clean.Length; i++)
            {
                char ch = clean[i];
                // Keeps only digits and dots, stopping at 16 kept characters, so " v1.2.3-rc4 "
                // gives "1.2.34".
                if (kept.Length == 16) { break; }
                if (ch == '.' || (ch >= '0' && ch <= '9')) { kept = kept + ch; }
            }
            return kept;
        }

        public static string fileId(string id)
        {
            if (onConsole != null) { onConsole("SOLNOTEC_Files:" + "fileId()"); }
            string kept = string.Empty;
            string clean = (id ?? string.Empty).Trim();
            for (int i = 0; i < clean.Length; i++)
            {
                char ch = clean[i];
                // Keeps ASCII letters and digits up to 32 characters, so "00:1A:2b" gives
                // "001A2b".
                if (kept.Length == 32) { break; }
                if ((ch >= '0' && ch <= '9') || (ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z')) { kept = kept + ch; }
            }
            return kept;
        }

        public static string fileKey(string key)
        {
            if (onConsole != null) { onConsole("SOLNOTEC_Files:" + "fileKey()"); }
            // Upper-cased first so lower-case hex passes: " ab-12 " gives "AB-12", "xyz" gives the
            // invalid marker, and blank or null gives the free marker.
            string clean = (key ?? string.Empty).Trim().ToUpper();
            if (clean == string.Empty)   { return SOLNOTECLicensePaths.cFree; }
            // More than 64 characters is invalid without checking the characters.
            if (clean.Length > 64) { return SOLNOTECLicensePaths.cInvalid; }
            foreach (char ch in clean)
            {
                if (ch == '-') { continue; }
                if (ch >= '0' && ch <= '9') { continue; }
                if (ch >= 'A' && ch <= 'F') { continue; }
                return SOLNOTECLicensePaths.cInvalid;
            }
            return clean;
        }

        public static string freeName(string sku, string id="", string version="")
        {
            if (onConsole != null) { onConsole("SOLNOTEC_Files:" + "freeName(" + sku + ":" + id + ":" + version); }
            // Uses the free marker as the key, so the result matches what entryName() gives for an
            // empty key.
            return createFileName(SOLNOTECLicensePaths.cFree, sku, id, version, string.Empty);
        }

        public static bool isFree(SkuKey sk)
        {
            if (onConsole != null) { onConsole("SOLNOTEC_Files:" + "isFree(" + sk.sku); }
            // A name that did not parse as an entry is never free, even if its whole text equals
            // the free marker.
            return sk.isEntry && string.Equals(sk.key, SOLNOTECLicensePaths.cFree, StringComparison.Ordinal);
        }

        // the site sku entry for a key
        public static string siteName(string key)
        {
            if (onConsole != null) { onConsole("SOLNOTEC_Files:" + "siteName()"); }
            return entryName(SOLNOTECLicensePaths.cSkuSite, key);
        }

        // true when the bundle is one of the known bundles
        public static bool isBundle(string bundle)
        {
            if (onConsole != null) { onConsole("SOLNOTEC_Files:" + "isBundle(" + bundle); }
            return !string.IsNullOrEmpty(bundle) && Array.IndexOf(SOLNOTECLicensePaths.cBundles, bundle) >= 0;
        }

        // the bundle's sku, or "" if it is not a bundle
        public static string bundleSku(string bundle)
        {
            if (onConsole != null) { onConsole("SOLNOTEC_Files:" + "bundleSku(" + bundle); }
            if (!isBundle(bundle)) { return string.Empty; }
            // The bundle sku is the bundle prefix followed by the bundle name; bundleOfSku()
            // reverses this by comparing against each known bundle.
            return SOLNOTECLicensePaths.cSkuBundle + bundle;
        }

        // the bundle of a bundle sku, from where bundleSku() put it - or "" if it is not one
        public static string bundleOfSku(string sku)
        {
            if (onConsole != null) { onConsole("SOLNOTEC_Files:" + "bundleOfSku(" + sku); }
            foreach (string one in SOLNOTECLicensePaths.cBundles)
            {
                if (string.Equals(sku, SOLNOTECLicensePaths.cSkuBundle + one, StringComparison.Ordinal)) { return one; }
            }
            return string.Empty;
        }

        // the entry for a bundle and a key
        public static string bundleName(string bundle, string key)
        {
            if (onConsole != null) { onConsole("SOLNOTEC_Files:" + "bundleName(" + bundle); }
            return entryName(bundleSku(bundle), key);
        }

        // write flag file
        public static void writeFlag(string folder, string name)
        {
            if (onConsole != null) { onConsole("SOLNOTEC_Files:" + "writeFlag(" + folder + ":" + name); }
            writeFlagFile(folder, name);
        }
        private static void writeFlagFile(string folder, string name)
        {
            if (onConsole != null) { onConsole("SOLNOTEC_Files:" + "writeFlagFile(" + folder + ":" + name); }
            try
            {
                // An existing flag is left as it is, so writing a flag twice is harmless.
                if (SOLNOTECFile.Exists(folder, name)) { return; }
                // The flag has no content; only its presence matters to readers such as
                // flagExists().
                SOLNOTECFile.WriteAtomic(folder, name, string.Empty);
            }
            catch (Exception e)
            {
                if (onException != null) { onException("SOLNOTEC_Files:" + "writeFlag()", e); }
            }
        }

        // delete a file, errors go to onException
        public static void delete(string folder, string name)
        {
            if (onConsole != null) { onConsole("SOLNOTEC_Files:" + "delete(" + folder + ":" + name); }
            try
            {
                SOLNOTECFile.Delete(folder, name);
            }
            catch (Exception e)
            {
                if (onException != null) { onException("SOLNOTEC_Files:" + "delete()", e); }
            }
        }

        // unpacks a name made by entryName()
        public static SkuKey parse(string name)
        {
            if (onConsole != null) { onConsole("SOLNOTEC_Files:" + "parse(" + name); }

            // Two to five '~' fields make an entry; "AB~s1~X1" gives key "AB", sku "s1", id "X1",
            // and empty version and bundle.
            string[] parts = (name ?? string.Empty).Split('~');
            bool isItMine = parts.Length >= 2 && parts.Length <= 5;
            SkuKey sk = default(SkuKey);
            // A name that is not an entry keeps its whole text as the sku and an empty key.
            sk.sku = isItMine ? parts[1] : name ?? string.Empty;
            // A key equal to the invalid marker parses as an empty key.
            sk.key = isItMine && parts[0] != SOLNOTECLicensePaths.cInvalid ? parts[0] : string.Empty;
            sk.id = isItMine && parts.Length >= 3 ? parts[2] : string.Empty;
            sk.version = isItMine && parts.Length >= 4 ? parts[3] : string.Empty;
            sk.bundle = isItMine && parts.Length == 5 ? parts[4] : string.Empty;
            sk.isEntry = isItMine;
            return sk;
        }

        public static List<SkuKey> list(string folder)
        {
            if (onConsole != null) { onConsole("SOLNOTEC_Files:" + "list(" + folder); }

            List<SkuKey> entries = new List<SkuKey>();
            try
            {
                // An error stops the listing, but the entries read so far are still returned.
                foreach (string name in SOLNOTECFile.List(folder, "*"))
                {
                    entries.Add(parse(name));
                }
            }
            catch (Exception e)
            {
                if (onException != null) { onException("SOLNOTEC_Files:" + "list()", e); }
            }
            return entries;
        }

        /// <summary>
        /// Case-insensitive; the word characters after the tag become the driver version.
        /// </summary>
        const string cBuildTag = @"(?i)NV-RL-UNIVPROCESSOR-ATHOME-(\w+)";

        public static string driverVersion(Assembly assembly)
        {
            if (onConsole != null) { onConsole("SOLNOTEC_Files:" + "driverVersion()"); }
            Match found = Regex.Match(manifestText(assembly), cBuildTag);
            return found.Success ? found.Groups[1].Value : string.Empty;
        }

        // reads the license-required flag from the manifest, null when it is not there
        public static bool? licenseRequired(Assembly assembly)
        {
            if (onConsole != null) { onConsole("SOLNOTEC_Files:" + "licenseRequired()"); }
            Match found = Regex.Match(manifestText(assembly), @"(?i)SOLNOTEC_LIC_REQUIRED\s*=\s*(Yes|No)\b");
            // "Yes" in any case gives true and "No" gives false. A missing setting gives null, so
            // the caller can choose a default.
            return found.Success ? (bool?)string.Equals(found.Groups[1].Value, "Yes", StringComparison.OrdinalIgnoreCase) : null;
        }

        private static string manifestText(Assembly assembly)
        {
            if (onConsole != null) { onConsole("SOLNOTEC_Files:" + "manifestText()"); }
            try
            {
                // Takes the first embedded resource whose name ends with the assembly name plus
                // ".json". If none is found, or an error occurs, the result is "", which yields no
                // version and no license setting.
                string wanted = assembly.GetName().Name + ".json";
                foreach (string resource in assembly.GetManifestResourceNames())
                {
                    if (resource.EndsWith(wanted, StringComparison.OrdinalIgnoreCase))
                    {
                        using (Stream stream = assembly.GetManifestResourceStream(resource))
                        {
                            using (StreamReader reader = new StreamReader(stream))
                            {
                                return reader.ReadToEnd();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (onException != null) { onException("SOLNOTEC_Files:" + "manifestText()", e); }
            }
            return string.Empty;
        }

        public static bool isDevelopment()
        {
            if (onConsole != null) { onConsole("SOLNOTEC_Files:" + "isDevelopment()"); }
            try
            {
                // Development is marked by a file named after the debug folder, inside the debug
                // folder itself.
                return SOLNOTECFile.Exists(SOLNOTECLicensePaths.cDebugFolder, SOLNOTECLicensePaths.cDebugFolder);
            }
            catch (Exception e)
            {
                if (onException != null) { onException("SOLNOTEC_Files:" + "isDevelopment()", e); }
            }
            return false;
        }

        // the sku's own flag, or the shared debug one
        public static bool flagExists(string folder, string sku)
        {
            if (onConsole != null) { onConsole("SOLNOTEC_Files:" + "flagExists(" + folder + ":" + sku); }
            try
            {
                // The sku's own flag is checked first; the shared debug flag turns on every sku in
                // that folder.
                if (SOLNOTECFile.Exists(folder, sku)) { return true; }
                if (SOLNOTECFile.Exists(folder, SOLNOTECLicensePaths.cDebugFolder)) { return true; }
            }
            catch (Exception e)
            {
                if (onException != null) { onException("SOLNOTEC_Files:" + "flagExists()", e); }
            }
            return false;            
        }
    }
}
