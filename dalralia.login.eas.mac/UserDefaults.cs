/*
 * Keeps the app's local settings in one static NameValueCollection with at most one value per key.
 * The static constructor loads it once from a JSON preferences file in the preferences folder and
 * overlays the refresh and access tokens from a separate two-field tokens file. Callers read and
 * change values in memory only; WriteOutLocal saves everything except the two tokens back to the
 * JSON file and then rewrites the tokens file through a temporary file.
 * UserDefaultsBackedConfiguration reads its settings from this store, with fallbacks when a key is
 * absent.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using dalralia.login.eas.library;
using Newtonsoft.Json;
using Serilog;
using System.IO;

namespace dalralia.login.eas.mac
{
    public static class UserDefaults
    {
        /// <summary>
        /// Holds both settings and tokens in memory; the tokens are split out again only when
        /// writing.
        /// </summary>
        private static NameValueCollection collectionLocal;
        static UserDefaults()
        {
            ReadLocal();
        }

        public static void AddValueForKeyLocal(string key, string value)
        {
            AddValueForKey(ref collectionLocal, key, value);
        }

        /// <summary>
        /// A null value removes the key. A missing key is added, a key with one value is
        /// overwritten, and a key holding several values is left unchanged, so the one-value rule
        /// kept by Read holds. For example, adding x=1 and then x=2 leaves only x=2.
        /// </summary>
        private static void AddValueForKey(ref NameValueCollection collection, string key, string value)
        {
            if (value == null)
            {
                collection.Remove(key);
                return;
            }

            if ((collection.GetValues(key) == null) || (collection.GetValues(key)?.Count() == 0))
                collection.Add(key, value);
            else
                if (collection.GetValues(key)?.Count() == 1)
                    collection.Set(key, value);
        }

        public static string ValueForKeyLocal(string key)
        {
            return  ValueForKey(collectionLocal, key); 
        }

        /// <summary>
        /// Returns the first value, or null when the key is missing; the configuration properties
        /// use that null to pick their defaults.
        /// </summary>
        private static string ValueForKey(NameValueCollection collection, string key)
        {
            var resultValues = collection.GetValues(key);
            if (resultValues == null || resultValues.Count() == 0)
                return null;

            return resultValues[0];
        }

        public static void DeleteValueForKeyLocal(string key)
        {
            collectionLocal.Remove(key);
        }

        public static bool WriteOutLocal()
        {
            // An empty collection writes nothing and returns false, so the files on disk keep
            // their earlier contents.
            if (collectionLocal.Count == 0)
                return false;
            try
            {
                // A failure to create the folder is only logged; the file write below then fails
                // and returns false.
                Directory.CreateDirectory(Globals.Mac_FileLocations.LocalPrefsFolder());
            }
            catch(Exception e)
            {
                Log.Warning($"Exception: {e}");
                // ignore
            }
            return WriteOut(collectionLocal);
        }

        private static bool WriteOut(NameValueCollection collection)
        {
            IConfiguration configuration = new UserDefaultsBackedConfiguration();
            // Works on a copy so the tokens stay in memory while being left out of the JSON file.
            var newer = new NameValueCollection(collection);
            newer.Remove(configuration.ConfigurationAccessTokenName);
            newer.Remove(configuration.ConfigurationRefreshTokenName);
            // Each key maps to an array of values, the shape Read deserializes.
            var dictionary = newer.ToDictionary();
            var filePath = Globals.Mac_FileLocations.LocalPrefsFolder() + Globals.Mac_FileLocations.LocalPrefsFilename;
            try
            {
                string output =  JsonConvert.SerializeObject(dictionary, Formatting.Indented);
                System.IO.File.WriteAllText(filePath, output); 
                // The tokens file is written only after the JSON file succeeded; its own errors
                // are handled inside WriteOutTokens.
                WriteOutTokens();
            }
            catch (Exception e)
            {
                Log.Warning($"Exception: {e}");
                return false;
            }

            return true;
        }

        private static bool ReadLocal()
        {
            DirectoryInfo info;
            try
            {
                // Creates the folder if needed and gets its DirectoryInfo for Read; on failure the
                // error is logged and the collection is not loaded.
                info = Directory.CreateDirectory(Globals.Mac_FileLocations.LocalPrefsFolder());
            }
            catch (Exception e)
            {
                Log.Warning($"Exception: {e}");
                return false;
            }

            collectionLocal = Read(info);
            return true;
        }

        private static NameValueCollection Read(DirectoryInfo info)
        {
            NameValueCollection collection = new NameValueCollection();
            var filePath = info.ToString() + Globals.Mac_FileLocations.LocalPrefsFilename;
            try
            {
                // A missing or unreadable file is logged and leaves the collection empty rather
                // than failing the static constructor.
                var dictionary = JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<string, string[]>>(System.IO.File.ReadAllText(filePath));
                foreach(var key in dictionary.Keys)
                {
                    var counter = 0;
                    foreach(string value in dictionary.GetValueOrDefault(key))
                    {
                        // Only the first value per key is taken; extra values are logged and
                        // dropped.
                        if(counter >= 1) 
                        {
                            Log.Warning("More than one value per key in xml file " + filePath +  " is not allowed. Reading additional value for key " + key + " skipped.");
                            break;
                        }
                        collection.Add(key, value);
                        counter++;
                    }
                }
            }
            catch (FileNotFoundException e)
            {
                Log.Warning($"File not found: {filePath} {e}");
            }
            catch (Exception e)
            {
                Log.Warning($"Exception: {e}");
                //ignore
            }
            
            var tokensFile = Globals.Mac_FileLocations.LocalPrefsFolder() + Globals.Mac_FileLocations.LocalTokensFilename;
            
            // Values from the tokens file replace any same-named keys from the JSON file; if that
            // file is absent the JSON values stand.
            var mergedNVC = new NameValueCollection(collection);
            if (System.IO.File.Exists(tokensFile))
            {
                var readInNVC = ReadCsv(tokensFile);
                foreach (var key in readInNVC.Keys)
                {
                    mergedNVC[(string) key] = readInNVC[(string) key];
                }
            }
            return mergedNVC;
        }

        public static void WriteOutTokens()
        {
            var configuration = new UserDefaultsBackedConfiguration();
            var filePath = Globals.Mac_FileLocations.LocalPrefsFolder() + Globals.Mac_FileLocations.LocalTokensFilename;
            var filePathTemp = Globals.Mac_FileLocations.LocalPrefsFolder() +
                   Globals.Mac_FileLocations.LocalTempTokensFilename;
            var accessToken = ValueForKeyLocal(configuration.ConfigurationAccessTokenName);
            var refreshToken = ValueForKeyLocal(configuration.ConfigurationRefreshTokenName);
            // Both tokens must be present; otherwise the tokens file is deleted, so a cleared
            // token leaves no stale file behind.
            if (string.IsNullOrEmpty(accessToken) || string.IsNullOrEmpty(refreshToken))
            {
                try
                {
                    System.IO.File.Delete(filePath);
                }
                catch (Exception e)
                {
                    Log.Warning($"Exception: {e}");
                }

                return;
            }

            // The same "refresh","access" line that AccessToken sends to the tool and ReadCsv
            // parses.
            var tokens = "\"" + refreshToken + "\",\"" + accessToken + "\"";
            try
            {
                // Written to a temporary file first and then swapped in with Replace or Move, so
                // the tokens file is replaced whole rather than rewritten in place.
                System.IO.File.WriteAllText(filePathTemp, tokens);
                if (System.IO.File.Exists(filePath))
                {
                    System.IO.File.Replace(filePathTemp, filePath, null, true);
                    System.IO.File.Delete(filePathTemp);         
                }
                else
                {
                    System.IO.File.Move(filePathTemp, filePath);
                }
                
            }
            catch (Exception e)
            {
                Log.Warning($"Exception: {e}");
            }
        }
        
        
        /// <summary>
        /// Reads only the first line, splits it on commas and removes every double quote; the first
        /// field becomes the refresh token and the second the access token. For example "r1","a1"
        /// gives r1 and a1, and a line with no comma gives only a refresh token.
        /// </summary>
        public static NameValueCollection ReadCsv(string filePath)
        {
            IConfiguration configuration = new UserDefaultsBackedConfiguration();
            NameValueCollection collection = new NameValueCollection();
            try
            {
                using (StreamReader sr = new StreamReader(filePath))
                {
                    var counter = 0;
                    while (!sr.EndOfStream)
                    {
                        var line = sr.ReadLine().Split(',');
                        for (int i = 0; i < line.Length; i++)
                        {
                            var cleaned = line[i].Replace("\"", string.Empty);
                            line[i] = cleaned;
                        }

                        if (line.Length >= 1)
                        {
                            collection.Add(configuration.ConfigurationRefreshTokenName, line[0]);
                        }

                        if (line.Length >= 2)
                        {
                            collection.Add(configuration.ConfigurationAccessTokenName, line[1]);
                        }

                        counter++;
                        if (counter >= 1)
                        {
                            break;
                        }
                    }
                }
            }
            catch (FileNotFoundException e)
            {
                Log.Warning($"File not found exeption: {e}");
            }
            catch (Exception e)
            {
                Log.Warning($"Exception: {e}");
            }

            return collection;
        }
    }
    
    public static class NVCExtender
    {
        /// <summary>
        /// Maps each key to all of its values.
        /// </summary>
        public static System.Collections.Generic.IDictionary<string, string[]> ToDictionary(
            this NameValueCollection source)
        {
            return source.AllKeys.ToDictionary(k => k, k => source.GetValues(k));
        }

        /// <summary>
        /// Each entry becomes one pair, its value converted with ToString.
        /// </summary>
        public static NameValueCollection ToNameValueCollection<TValue>(
            this System.Collections.Generic.IDictionary<string, TValue> dictionary)
        {
            var collection = new NameValueCollection();

            foreach (var item in dictionary)
            {
                collection.Add(item.Key, item.Value.ToString());
            }

            return collection;
        }
    }

    /// <summary>
    /// Each property reads UserDefaults on every access, so a changed value takes effect at the
    /// next read; absent keys fall back to built-in defaults.
    /// </summary>
    class UserDefaultsBackedConfiguration : Configuration
    {
        #region Implementation of IConfiguration
        public override string RegistrySubPath => "";

        public override string RegistryPath => "HKEY_CURRENT_USER\\" + RegistrySubPath;

        public override string LogoutUrl => Authority + "/auth/signout/";
        
        /// <summary>
        /// Trims whitespace and then trailing slashes, so "host/ " becomes "host" and LogoutUrl
        /// gets a single slash before auth.
        /// </summary>
        public override string Authority =>(UserDefaults.ValueForKeyLocal(ConfigurationBaseUrlKeyName) ?? "https://account.printcloud.example").Trim().TrimEnd('/');
       
        public override string HardwareId => GetHardwareId();

        public override string ClientId => UserDefaults.ValueForKeyLocal(ConfigurationClientIdKeyName) ??
                                           "YOUR_CLIENT_ID";

        public override string PairingMode => UserDefaults.ValueForKeyLocal(ConfigurationPairingModeKeyName) ??
                                           "user";
        
        public override string ClientSecret => UserDefaults.ValueForKeyLocal(ConfigurationClientSecretKeyName) ?? string.Empty;

        public override string Scopes =>    UserDefaults.ValueForKeyLocal(ConfigurationScopesKeyName) ??
                                            "printing accounts";
        #endregion
        
        /// <summary>
        /// Runs ioreg for the platform device and takes the quoted IOPlatformUUID value from its
        /// output; if nothing matches, the group value is empty. A timeout kills the process and
        /// any exception is logged, and both cases return an empty string.
        /// </summary>
        private static string GetHardwareId()
        {
            try
            {
                using var p = new System.Diagnostics.Process
                {
                    StartInfo = new System.Diagnostics.ProcessStartInfo("/usr/sbin/ioreg", "-rd1 -c IOPlatformExpertDevice")
                    {
                        RedirectStandardOutput = true
                    }
                };
                if (p.Start() && p.WaitForExit(10000))
                {
                    var s = p.StandardOutput.ReadToEnd()?.Trim();
                    var regex = new System.Text.RegularExpressions.Regex("\"IOPlatformUUID\" = \"(.*)\"");
                    return regex.Match(s).Groups[1].Value;
                }
                p.Kill();
            }
            catch (Exception e)
            {
                Log.Fatal(e, "Could not get hardware identifier: {Exception}", e);
            }

            return string.Empty;
        }
    }
}
