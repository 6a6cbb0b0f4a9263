/*
 * Shared helpers for the connector. Thin wrappers write messages to the Qvx log at Notice, Error,
 * Debug or Warning severity, and formatters turn tables, field lists and connection parameters
 * into single log lines. Other helpers look up a parameter strictly, set the culture and check a
 * license. VerifyLicense finds a license file and rejects it if a TIMELIMIT date has passed. It
 * then requires the last line to equal the SHA-256 hex digest of the other lines joined together
 * with a salt, using GetHash and VerifyHash.
 */
using QlikView.Qvx.QvxLibrary;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SSASConnector {
    class QlikHelper {
        public static void QlikLog(string logMessage) {
            QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Notice, logMessage);
        }
        public static void QlikError(string logMessage) {
            QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Error, logMessage);
        }
        /// <summary>
        /// Logs at Error severity and returns the exception without throwing it, so callers write
        /// throw QlikException(...), as GetMParameterValue does.
        /// </summary>
        public static Exception QlikException(string logMessage) {
            QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Error, logMessage);
            return new Exception(logMessage);
        }
        public static void QlikDebug(string logMessage) {
            QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Debug, logMessage);
        }
        public static void QlikWarning(string logMessage) {
            QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Warning, logMessage);
        }

        public static string DataTableFieldsToString(DataTable dataTable) {
            string fields = "";
            if (dataTable != null && dataTable.Columns != null && dataTable.Columns.Count > 0) {
                foreach (DataColumn column in dataTable.Columns) {
                    // Each column adds "Name - Ordinal | ", so two columns give "Id - 0 | Name - 1
                    // | ".
                    fields += column.ColumnName + " - " + column.Ordinal + " | ";
                }
            } else {
                fields = "No Columns was found";
            }
            return fields;
        }

        public static string FieldListToString(List<QvxField> fields) {
            string fieldsString = ""; 
            foreach(QvxField field in fields) {
                fieldsString += field.FieldName + " | ";
            }
            return fieldsString;
        }

        public static string MparametersToString(Dictionary<string, string> MParameters) {
            string parameterString = "";
            foreach(var param in MParameters) {
                // The key match ignores case, so "Password" is masked too. Other pairs use
                // KeyValuePair.ToString, which renders as "[key, value]".
                if (param.Key.Equals("password", StringComparison.OrdinalIgnoreCase)) {
                    parameterString += "password is hidden  | ";
                } else {
                    parameterString += param.ToString() + " | ";
                }
            }
            return parameterString;
        }

        /// <summary>
        /// Returns the value only if it exists and is non-empty. A null MParameters, a missing key
        /// or an empty value all throw.
        /// </summary>
        public static string GetMParameterValue(QvxConnection connection, string parameterName) {
            if (connection.MParameters != null && connection.MParameters.TryGetValue(parameterName, out var value)) {
                if (value.Length != 0) {
                    return value;
                }
            }
           throw QlikException("Could not get " + parameterName + ", from Qlik");
        }


        /// <summary>
        /// Sets both the default for threads created later and the current thread's culture, so
        /// formatting is the same on this thread and on new ones.
        /// </summary>
        public static void SetCulture(string culture="en-us") {
            QlikLog("Setting culture to " + culture);
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = new System.Globalization.CultureInfo(culture);
            System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = new System.Globalization.CultureInfo(culture);
            System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(culture);
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(culture);
        }

        public static string GetHash(string input) {
            using (SHA256 hash = SHA256.Create()) {
                byte[] hashByteArray = hash.ComputeHash(Encoding.UTF8.GetBytes(input));
                StringBuilder hashCS = new StringBuilder();

                // Each byte becomes two lowercase hex digits, so the 32-byte SHA-256 digest yields
                // a 64-character string.
                for (int i = 0; i < hashByteArray.Length; i++) {
                    hashCS.Append(hashByteArray[i].ToString("x2"));
                }
                return hashCS.ToString();
            }
          
        }

        public static bool VerifyHash(string input, string hash) { 
            // The comparison ignores case, so a stored hash in uppercase hex still matches
            // GetHash's lowercase output.
            string hashOfInput=GetHash(input);
            // Compare the hashes
            return StringComparer.OrdinalIgnoreCase.Compare(hashOfInput, hash) == 0 ;
        }

        public static string[] ReadLicenseFile(string licenseFilePath) {
            return System.IO.File.ReadAllLines(licenseFilePath);
        }

        public static  bool VerifyLicense(string licenseFilePath) {
            // First we will check in Common Files as this is what is used when connector is installed
            string licenseFileServer = @"C:\Program Files\Common Files\Qlik\Custom Data\QvSSASConnector\" + licenseFilePath;
            // This relative path is resolved against the process working directory.
            string licenseFileDesktop = @"..\..\Common Files\Qlik\Custom Data\QvSSASConnector\" + licenseFilePath;
            if (System.IO.File.Exists(licenseFileServer)) {
                QlikLog("Connector is running on Qlik Server");
                licenseFilePath = licenseFileServer;
            } else if(System.IO.File.Exists(licenseFileDesktop)) {
                QlikLog("Connector is running on Qlik Desktop");
                licenseFilePath = licenseFileDesktop;
            } 
            
            
            // If neither install location had the file, licenseFilePath is still the argument as
            // given, resolved against the working directory.
            if (System.IO.File.Exists(licenseFilePath)) {
                QlikLog("Connector found license file in same directory");
            } else {
                throw new Exception("License file not found at: " + licenseFileServer + "  or " + licenseFileDesktop + " or locally");
            }
            string salt = "<license-salt>";
            string licenseHash = null;
            string[]  licenseLines = ReadLicenseFile(licenseFilePath);
            StringBuilder licenseKey = new StringBuilder();
            // Every line is checked for TIMELIMIT, including the last (hash) line. The text after
            // the last semicolon must parse as yyyy-MM-dd, or ParseExact throws.
            for(int i=0;i< licenseLines.Length; i++) {
                var line = licenseLines[i];
                // First we check if a valid until  date is on end of the license Look for TIMELIMIT at the start of the string
                if(line.Contains("TIMELIMIT")) {
                    // Split the string at ;  and take the last part which should be of format 2021-01-26
                    DateTime untilDate = DateTime.ParseExact(line.Split(';').Last(), "yyyy-MM-dd", null);
                    // A date equal to today already counts as expired.
                    if(untilDate <= DateTime.Today) {
                        throw new Exception("License out of date, please renew, expired on " + untilDate.ToString());
                    }
                }
                // The last line is the hash that we need to save
                // All other lines are the license key
                if (i == licenseLines.Length-1) {
                    // With an empty file the loop never runs and licenseHash stays null, so the
                    // comparison fails and the exception below is thrown. With a single line the
                    // key is only the salt.
                    licenseHash = line; // This is the hash
                } else {
                    licenseKey.Append(line);
                }
            }
            // Lines are joined with no separator before the salt, so the lines "AB" and "CD" hash
            // as "ABCD" followed by the salt.
            licenseKey.Append(salt);
            if (VerifyHash(licenseKey.ToString(), licenseHash)) {
                return true;
            }
            // Validation never returns false: it either returns true or throws.
            throw new Exception("License not valid, Key: |" + licenseHash);  
        }


    }
}
