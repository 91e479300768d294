using System;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// The desktop refresh credential, kept between launches so a player isn't asked to sign in again every time the game starts.
    ///
    /// <para>PlayerPrefs, not a keychain. What the bridge hands over is revocable and only buys short sign-ins rather
    /// than the account itself: signing out calls the bridge (`BridgeSignIn.SignOut`), which ends the credential
    /// there as well.</para>
    /// </summary>
    public sealed class PlayerPrefsCredentialStore : IAccountCredentialStore
    {
        public const string DefaultKey = "tellatia.account.credential";

        readonly string _key;

        public PlayerPrefsCredentialStore(string key = DefaultKey) { _key = key; }

        public string Load()
        {
            // Never throws. A missing or unreadable key reads as "", which callers take to mean
            // there is no saved sign-in to resume from.
            try { return PlayerPrefs.GetString(_key, ""); }
            catch (Exception) { return ""; }
        }

        public void Save(string credential)
        {
            try
            {
                // Null is stored as "", so Load never hands back null.
                PlayerPrefs.SetString(_key, credential ?? "");
                // Flushed to disk right away, so a crash just after signing in still leaves the
                // credential saved for the next launch.
                PlayerPrefs.Save();
            }
            // PlayerPrefs can't be written: the player is signed in for this run and asked again on the next launch.
            catch (Exception e) { Debug.LogWarning("[tellatia] account: couldn't save the sign-in for next time: " + e.Message); }
        }

        public void Clear()
        {
            try
            {
                // Deleting a key that isn't there is fine, so Clear can be called when nothing was
                // ever saved.
                PlayerPrefs.DeleteKey(_key);
                PlayerPrefs.Save();
            }
            catch (Exception e) { Debug.LogWarning("[tellatia] account: couldn't forget the saved sign-in: " + e.Message); }
        }
    }

    /// <summary>
    /// Keeps it in memory only: tests, and any build that has decided not to remember the player.
    /// </summary>
    public sealed class MemoryCredentialStore : IAccountCredentialStore
    {
        /// <summary>
        /// Starts as "", so a new store reports nothing to resume.
        /// </summary>
        public string Value = "";

        public string Load() => Value;
        public void Save(string credential) => Value = credential ?? "";
        public void Clear() => Value = "";
    }
}
