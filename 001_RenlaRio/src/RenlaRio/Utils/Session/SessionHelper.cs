/*
 * Stores and reads the session's username, display name, session token and auth token in the
 * application's user settings, each encrypted with Globals.DataProtector before saving and
 * decrypted on read, so DataProtector must be set before any read or store. Readers return null
 * when a setting is empty or cannot be unprotected, and writers return false on empty input or any
 * failure; every failure is logged rather than thrown. CheckSessionExists only tests that the
 * stored username and token are non-empty. TryClearSessionSettings empties all four settings in
 * one save.
 */
using Microsoft.AspNetCore.DataProtection;
using RenlaRio.Utils.Logging;
using BravoLin.Properties;
using Serilog;
using System;
using static RenlaRio.Tasks.Globals;

namespace RenlaRio.Utils.Session
{
    public static class SessionHelper
    {

        /// <summary>
        /// True only when both the stored username and token are non-empty; when the username is
        /// empty the token is not examined. Values are not decrypted here, so ciphertext that can
        /// no longer be unprotected still counts as a session.
        /// </summary>
        public static bool CheckSessionExists()
        {
            var result = false;
            if (!string.IsNullOrEmpty(Settings.Default.sessionUsername))
            {
                if (!string.IsNullOrEmpty(Settings.Default.sessionToken))
                {
                    Log.Logger.Information(" Service Log: Session Found!".InformationLog(nameof(SessionHelper), nameof(CheckSessionExists)));
                    result = true;
                }
                else
                {
                    Log.Logger.Information(" Service Log: Session Token Not Found!".InformationLog(nameof(SessionHelper), nameof(CheckSessionExists)));
                }
            }
            else
            {
               Log.Logger.Information(" Service Log: Session Username Not Found!".InformationLog(nameof(SessionHelper), nameof(CheckSessionExists)));
            }

            return result;
        }

        /// <summary>
        /// Returns the decrypted username, or null when none is stored or Unprotect throws, e.g.
        /// for data protected under a different key.
        /// </summary>
        public static string TryGetSessionUsername()
        {
            string result = null;
            try
            {

                if (!string.IsNullOrEmpty(Settings.Default.sessionUsername))
                {
                    result = DataProtector.Unprotect(Settings.Default.sessionUsername);
                    Log.Logger.Information(" Service Log: Session Username Found! ".InformationLog(nameof(SessionHelper), nameof(TryGetSessionUsername)));
                }
            }
            catch (Exception ex)
            {
                Log.Logger.Error(ex.FormatToLog(nameof(SessionHelper), nameof(TryGetSessionUsername)));
            }
            return result;
        }

        /// <summary>
        /// Returns the display name as saved by TryStoreNameSettings, in "last, first" form, or
        /// null.
        /// </summary>
        public static string TryGetSessionName()
        {
            string result = null;
            try
            {

                if (!string.IsNullOrEmpty(Settings.Default.sessionName))
                {
                    result = DataProtector.Unprotect(Settings.Default.sessionName);
                    Log.Logger.Information(" Service Log: Session Name Found! ".InformationLog(nameof(SessionHelper), nameof(TryGetSessionName)));
                }
            }
            catch (Exception ex)
            {
                Log.Logger.Error(ex.FormatToLog(nameof(SessionHelper), nameof(TryGetSessionName)));
            }
            return result;
        }

        /// <summary>
        /// Same pattern for the session token; unlike TryGetAuthToken, an empty setting is not
        /// logged.
        /// </summary>
        public static string TryGetSessionToken()
        {
            string result = null;

            try
            {
                if (!string.IsNullOrEmpty(Settings.Default.sessionToken))
                {
                    result = DataProtector.Unprotect(Settings.Default.sessionToken);
                    Log.Logger.Information(" Service Log: Session Token Found! ".InformationLog(nameof(SessionHelper), nameof(TryGetSessionToken)));
                }
            }
            catch (Exception ex)
            {
                Log.Logger.Error(ex.FormatToLog(nameof(SessionHelper), nameof(TryGetSessionToken)));
            }

            return result;
        }

        /// <summary>
        /// Null or empty usernames are rejected and logged without touching settings; otherwise the
        /// protected value is written to disk at once.
        /// </summary>
        public static bool TryStoreUsernameSettings(string username)
        {
            bool result = false;
            if (!string.IsNullOrEmpty(username))
            {
                try
                {
                    Settings.Default.sessionUsername = DataProtector.Protect(username);
                    Settings.Default.Save();
                    result = true;
                }
                catch (Exception ex)
                {
                    Log.Logger.Error(ex.FormatToLog(nameof(SessionHelper), nameof(TryStoreUsernameSettings)));
                }
            }
            else
            {
                Log.Logger.Error(nameof(username).ArgumentNullLog(nameof(SessionHelper), nameof(TryStoreUsernameSettings)));
            }

            return result;
        }

        public static bool TryStoreNameSettings(string firstName,string lastName)
        {
            bool result = false;
            // Both parts must be non-empty; the first name is checked first, so only the first
            // missing part is logged.
            if (!string.IsNullOrEmpty(firstName))
            {
                if (!string.IsNullOrEmpty(lastName))
                {
                    try
                    {                  
                        // Last name comes first: firstName "A" and lastName "B" are stored as "B,
                        // A".
                        string trimedFullname = $"{lastName}, {firstName}";
                        Settings.Default.sessionName = DataProtector.Protect(trimedFullname);
                        Settings.Default.Save();
                        result = true;
                    }
                    catch (Exception ex)
                    {
                        Log.Logger.Error(ex.FormatToLog(nameof(SessionHelper), nameof(TryStoreNameSettings)));
                    }
                }
                else
                {
                    Log.Logger.Error(nameof(lastName).ArgumentNullLog(nameof(SessionHelper), nameof(TryStoreNameSettings)));
                }
                
            }
            else
            {
                Log.Logger.Error(nameof(firstName).ArgumentNullLog(nameof(SessionHelper), nameof(TryStoreNameSettings)));
            }

            return result;
        }

        /// <summary>
        /// Each store method saves on its own, so storing username, name and token writes the
        /// settings file once per call.
        /// </summary>
        public static bool TryStoreTokenSettings(string sessionToken)
        {
            var result = false;

            if (!string.IsNullOrEmpty(sessionToken))
            {
                try
                {
                    Settings.Default.sessionToken = DataProtector.Protect(sessionToken);
                    Settings.Default.Save();
                    result = true;
                }
                catch (Exception ex)
                {
                    Log.Logger.Error(ex.FormatToLog(nameof(SessionHelper), nameof(TryStoreTokenSettings)));
                }
            }
            else
            {
                Log.Logger.Error(nameof(sessionToken).ArgumentNullLog(nameof(SessionHelper), nameof(TryStoreTokenSettings)));
            }

            return result;
        }

        /// <summary>
        /// Unlike the other readers, this one also logs when the setting is empty.
        /// </summary>
        public static string TryGetAuthToken()
        {
            string result = null;
            try
            {
                if (!string.IsNullOrEmpty(Settings.Default.sessionAuthToken))
                {
                    result = DataProtector.Unprotect(Settings.Default.sessionAuthToken);
                    Log.Logger.Information(" Service Log: Auth Token Found! ".InformationLog(nameof(SessionHelper), nameof(TryGetAuthToken)));
                }
                else
                {
                    Log.Logger.Information(" Service Log: Auth Token Not Found! ".InformationLog(nameof(SessionHelper), nameof(TryGetAuthToken)));
                }
            }
            catch (Exception ex)
            {
                Log.Logger.Error(ex.FormatToLog(nameof(SessionHelper), nameof(TryGetAuthToken)));
            }

            return result;
        }

        public static bool TryStoreAuthTokenSettings(string authToken)
        {
            var result = false;

            if (!string.IsNullOrEmpty(authToken))
            {
                try
                {                  
                    Settings.Default.sessionAuthToken = DataProtector.Protect(authToken);
                    Settings.Default.Save();
                    result = true;
                }
                catch (Exception ex)
                {
                    Log.Logger.Error(ex.FormatToLog(nameof(SessionHelper), nameof(TryStoreAuthTokenSettings)));
                }
            }
            else
            {
                Log.Logger.Error(nameof(authToken).ArgumentNullLog(nameof(SessionHelper), nameof(TryStoreAuthTokenSettings)));
            }

            return result;
        }

        /// <summary>
        /// Setting each value to an empty string is enough, since every reader and
        /// CheckSessionExists treats an empty setting as absent. Returns false only if an
        /// assignment or Save throws.
        /// </summary>
        public static bool TryClearSessionSettings()
        {
            var result = false;

            try
            {
                Settings.Default.sessionUsername = "";
                Settings.Default.sessionName = "";
                Settings.Default.sessionToken = "";
                Settings.Default.sessionAuthToken = "";
                Settings.Default.Save();
                result = true;
            }catch(Exception ex)
            {
                Log.Logger.Error(ex.FormatToLog(nameof(SessionHelper), nameof(TryClearSessionSettings)));
            }       

            return result;
        }
    }
}
