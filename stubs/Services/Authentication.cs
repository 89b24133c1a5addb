// Stand-in for Unity Authentication and Player Accounts (Unity.Services.Authentication,
// .PlayerAccounts). Accounts (username, password hash, player id) live in accounts.json in the
// stand-ins' data folder; the session token is kept in PlayerPrefs, as Unity keeps it. There is no
// browser here: Player Accounts sign-in issues an access token for one stand-in Unity account.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Unity.Services.Authentication.PlayerAccounts;
using Unity.Services.Core;
using UnityEngine;

namespace Unity.Services.Authentication
{
    public static class AuthenticationErrorCodes
    {
        public const int ClientInvalidUserState = 10000;
        public const int InvalidParameters = 10002;
        public const int BannedUser = 10003;
    }

    public class AuthenticationException : RequestFailedException
    {
        public AuthenticationException(int errorCode, string message) : base(errorCode, message)
        {
        }
    }

    public sealed class AuthenticationService
    {
        private const string SessionTokenKey = "unity.services.authentication.session_token";

        public static AuthenticationService Instance { get; private set; } = new AuthenticationService();

        internal static void ResetStandIn() => Instance = new AuthenticationService();

        public string PlayerId { get; private set; }

        public bool IsSignedIn => PlayerId != null;

        public bool SessionTokenExists => PlayerPrefs.GetString(SessionTokenKey, string.Empty).Length > 0;

        /// <summary>Signs the session token's player back in (the game calls it only when a token exists).</summary>
        public async Task SignInAnonymouslyAsync()
        {
            await Task.Yield();
            AccountStore store = AccountStore.Load();
            string token = PlayerPrefs.GetString(SessionTokenKey, string.Empty);
            // With no matching session this throws, whereas Unity's anonymous sign-in creates a
            // new anonymous player when there is no session token.
            Account account = store.FindByPlayerId(store.sessions.TryGetValue(token, out string id) ? id : null);
            if (account == null) throw new AuthenticationException(AuthenticationErrorCodes.InvalidParameters, "Invalid session token.");
            store.sessions.Remove(token);
            SignIn(store, account);
        }

        public async Task SignUpWithUsernamePasswordAsync(string username, string password)
        {
            await Task.Yield();
            AccountStore store = AccountStore.Load();
            // Neither the username nor the password is checked against any format or length rule
            // here, while Unity rejects credentials outside its rules.
            if (store.FindByUsername(username) != null)
            {
                throw new RequestFailedException(CommonErrorCodes.Conflict, "Username already exists.");
            }
            SignIn(store, store.Create(username, Hash(password), null));
        }

        public async Task SignInWithUsernamePasswordAsync(string username, string password)
        {
            await Task.Yield();
            AccountStore store = AccountStore.Load();
            Account account = store.FindByUsername(username);
            if (account == null || account.passwordHash != Hash(password))
            {
                throw new AuthenticationException(AuthenticationErrorCodes.InvalidParameters, "Invalid username or password.");
            }
            SignIn(store, account);
        }

        /// <summary>Signs in the player linked to the stand-in Unity account, made on first use.</summary>
        public async Task SignInWithUnityAsync(string accessToken)
        {
            await Task.Yield();
            AccountStore store = AccountStore.Load();
            // The access token argument is not checked, so every call signs in the player linked
            // to the one fixed account id. Unity validates the token instead.
            Account account = store.accounts.Find(a => a.unityAccount == PlayerAccountService.StandInAccountId)
                ?? store.Create(null, null, PlayerAccountService.StandInAccountId);
            SignIn(store, account);
        }

        /// <summary>
        /// The argument is ignored and the session token stays saved, whereas Unity also clears the
        /// session token when clearCredentials is true.
        /// </summary>
        public void SignOut(bool clearCredentials = false) => PlayerId = null;

        public void ClearSessionToken()
        {
            AccountStore store = AccountStore.Load();
            store.sessions.Remove(PlayerPrefs.GetString(SessionTokenKey, string.Empty));
            store.Save();
            PlayerPrefs.DeleteKey(SessionTokenKey);
            PlayerPrefs.Save();
        }

        private void SignIn(AccountStore store, Account account)
        {
            string token = Guid.NewGuid().ToString("N");
            store.sessions[token] = account.playerId;
            store.Save();
            PlayerPrefs.SetString(SessionTokenKey, token);
            PlayerPrefs.Save();
            PlayerId = account.playerId;
            Debug.Log($"[Authentication] Signed in player {account.playerId}" + (account.username != null ? $" ({account.username})." : "."));
        }

        private static string Hash(string password) =>
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password ?? string.Empty)));
    }

    internal sealed class Account
    {
        public string playerId { get; set; }
        public string username { get; set; }
        public string passwordHash { get; set; }
        public string unityAccount { get; set; }
    }

    internal sealed class AccountStore
    {
        public List<Account> accounts { get; set; } = new List<Account>();
        public Dictionary<string, string> sessions { get; set; } = new Dictionary<string, string>();

        private static string FilePath => Path.Combine(UnityStandIn.StandInDriver.DataFolder, "accounts.json");

        internal static AccountStore Load() =>
            File.Exists(FilePath) ? JsonSerializer.Deserialize<AccountStore>(File.ReadAllText(FilePath)) : new AccountStore();

        internal void Save()
        {
            Directory.CreateDirectory(UnityStandIn.StandInDriver.DataFolder);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }

        internal Account FindByUsername(string username) => accounts.Find(a => a.username == username);

        internal Account FindByPlayerId(string playerId) => accounts.Find(a => a.playerId == playerId);

        internal Account Create(string username, string passwordHash, string unityAccount)
        {
            var account = new Account
            {
                playerId = Guid.NewGuid().ToString("N").Substring(0, 16),
                username = username,
                passwordHash = passwordHash,
                unityAccount = unityAccount
            };
            accounts.Add(account);
            return account;
        }
    }
}

namespace Unity.Services.Authentication.PlayerAccounts
{
    public sealed class PlayerAccountService
    {
        internal const string StandInAccountId = "stand-in-unity-account";

        public static PlayerAccountService Instance { get; private set; } = new PlayerAccountService();

        internal static void ResetStandIn() => Instance = new PlayerAccountService();

        public event Action SignedIn;

#pragma warning disable CS0067 // raised only by a browser sign-in that fails, which the stand-in never has
        public event Action<RequestFailedException> SignInFailed;
#pragma warning restore CS0067

        public string AccessToken { get; private set; }

        public async Task StartSignInAsync()
        {
            await Task.Yield();
            AccessToken = Guid.NewGuid().ToString("N");
            Debug.Log("[PlayerAccounts] Signed in to the stand-in Unity account (no browser here).");
            SignedIn?.Invoke();
        }

        public void SignOut() => AccessToken = null;
    }
}
