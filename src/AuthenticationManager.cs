/*
 * Drives sign-in, sign-up, sign-out and first-time profile setup for a Unity menu scene, switching
 * between the welcome panel, the username panel and the main menu. Credentials go through local
 * validation, then Unity Authentication, then ResolveProfileAfterLogin, which reads the cloud
 * profile and syncs department progress before choosing which panel to show. A single optional
 * callback, stored by StartUnityLogin, records that another screen asked for the login; its
 * presence decides whether the main menu is reopened and whether that screen is restored on
 * cancel. Failures end in DisplayError, whose coroutine shows a short timed notification, and a
 * busy flag blocks overlapping credential requests.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;
using Unity.Services.Analytics;
using Unity.Services.Authentication.PlayerAccounts;
using Unity.Services.Authentication;
using Unity.Services.CloudSave;
using Unity.Services.Core;
using UnityEngine;
using UnityEngine.UI;
using System.Threading.Tasks;

/// <summary>
/// Scene-level singleton: the first instance to wake claims Instance, later ones destroy
/// themselves, so other scripts reach the live manager through the static property.
/// </summary>
public class AuthenticationManager : MonoBehaviour
{
    /// <summary>
    /// Anchored pattern checked against the already lowercased username, so it only needs lowercase
    /// letters; digits and the four listed symbols are the only other characters allowed.
    /// </summary>
    private static readonly Regex UsernameAllowedRegex =
        new Regex("^[a-z0-9.\\-@_]+$", RegexOptions.Compiled);

    public static AuthenticationManager Instance { get; private set; }

    /// <summary>
    /// Chooses the entry path in WireAuthEntryButtons and StartUnityLogin: the in-app
    /// username/password welcome panel or the browser-based Player Accounts flow.
    /// </summary>
    [Header("Auth Mode")]
    [Tooltip("When enabled, Sign In / Create Account open the Welcome username/password panel. When disabled, Unity Player Accounts (browser) is used.")]
    [SerializeField] private bool useUsernamePasswordAuth = true;

    [Header("Account Panels")]
    public GameObject mainMenuPanel;
    public GameObject usernamePanel;
    [Tooltip("Shared Welcome panel used for both Register and Sign in.")]
    public GameObject welcomePanel;

    [Header("Interaction UI")]
    public Button androidLoginButton;
    public Button androidSignUpButton;
    public Button signOutButton;

    [Header("Welcome Panel UI")]
    [Tooltip("Username field (UI label may say Email address). Must meet Unity username rules.")]
    public TMP_InputField credentialUsernameField;
    public TMP_InputField credentialPasswordField;
    [Tooltip("When checked, successful sign-in/sign-up saves the username for next visit.")]
    [SerializeField] private Toggle rememberMeToggle;
    /// <summary>
    /// PlayerPrefs keys for the Remember me feature; both are deleted together in
    /// ClearRememberedCredentials.
    /// </summary>
    private const string RememberUsernameKey = "auth_remember_username";
    private const string RememberPasswordKey = "auth_remember_password";
    public Button registerButton;
    public Button signInSubmitButton;
    public Button homeButton;

    [Header("Update Player Details")]
    public TMP_InputField playerNameField;
    public TMP_Dropdown roleDropdown;
    public Button updatePlayerDetails;
    public ProfileCloudSync profileCloudSync;

    [Header("Notification UI")]
    public GameObject notificationPanel;
    public TMP_Text notificationText;

    [Header("Main Menu Title")]
    public TMP_Text mainMenuTitleText;
    public Color signedInTitleColor = Color.white;
    public Color signedOutTitleColor = Color.white;
    /// <summary>
    /// Filled from the cloud profile or after UpdatePlayerName, and emptied on sign-out;
    /// RefreshMainMenuTitle treats a blank name as not signed in.
    /// </summary>
    public string CachedPlayerName { get; private set; } = string.Empty;
    public string CachedPlayerRole { get; private set; } = string.Empty;
    /// <summary>
    /// Non-null while a caller of StartUnityLogin is waiting for login to finish; it is cleared on
    /// success, cancel or sign-out, and it keeps the main menu closed so that caller's screen can
    /// take over.
    /// </summary>
    private Action<bool> _afterLoginProfileResolved;
    /// <summary>
    /// Handle of the running notification coroutine, kept so a newer error can stop the older
    /// timer.
    /// </summary>
    private Coroutine _errorNotificationCoroutine;
    /// <summary>
    /// Set while a username/password request is awaited so repeated clicks cannot start a second
    /// sign-in or sign-up.
    /// </summary>
    private bool _authRequestInProgress;

    /// <summary>
    /// Role choices fed to the dropdown; index 0 is also the fallback role when the dropdown gives
    /// no usable selection.
    /// </summary>
    private static readonly string[] RoleOptions =
    {
        "Medical Student - Year 1",
        "Medical Student - Year 2",
        "Medical Student - Year 3",
        "Medical Student - Year 4",
        "Medical Student - Year 5",
        "Foundation Doctor (FY1)",
        "Foundation Doctor (FY2)",
        "Resident / Specialty Trainee",
        "Registrar",
        "Consultant",
        "Physician Associate",
        "Nurse",
        "Other"
    };

    /// <summary>
    /// async void lets Awake await service start-up; everything after the first await runs later,
    /// once initialization finishes.
    /// </summary>
    private async void Awake()
    {
        // Instance is claimed before any await, so a duplicate waking in the same frame is
        // destroyed at once instead of also initializing services.
        if (Instance == null)
        {
            Instance = this;
        }
        else
        {
            Destroy(gameObject);
            return;
        }

        await UnityServices.InitializeAsync();

        // Player Accounts events are subscribed only after services are initialized, because the
        // browser sign-in raises them asynchronously later.
        PlayerAccountService.Instance.SignedIn += OnPlayerAccountSignedIn;
        PlayerAccountService.Instance.SignInFailed += OnPlayerAccountSignInFailed;
        PopulateRoleDropdown();

        updatePlayerDetails.onClick.AddListener(UpdatePlayerName);
        // Starts the update button disabled for a blank name; OnPlayerNameChanged keeps it in step
        // as the user types.
        updatePlayerDetails.interactable = !string.IsNullOrWhiteSpace(playerNameField.text);
        playerNameField.onValueChanged.AddListener(OnPlayerNameChanged);
        WireWelcomePanelButtons();

        if (signOutButton != null)
        {
            // Removing existing listeners first leaves SignOut as the only click handler on this
            // button.
            signOutButton.onClick.RemoveAllListeners();
            signOutButton.onClick.AddListener(SignOut);
        }

        // A stored session token means an earlier session can be resumed without showing the
        // welcome panel.
        if (AuthenticationService.Instance.SessionTokenExists)
        {
            try
            {
                HideWelcomePanel();
                androidLoginButton.gameObject.SetActive(false);
                androidSignUpButton.gameObject.SetActive(false);
                signOutButton.gameObject.SetActive(true);
                // With a stored session token, anonymous sign-in resumes that cached player
                // session rather than creating a new anonymous player.
                await AuthenticationService.Instance.SignInAnonymouslyAsync();
                await ResolveProfileAfterLogin();
            }
            catch (Exception ex)
            {
                Debug.LogError($"Auto-login failed: {ex.Message}");
                // On a failed resume the token is dropped so the next launch does not retry it,
                // local progress is cleared and the UI returns to the signed-out state.
                AuthenticationService.Instance.ClearSessionToken();
                DepartmentManager.ClearLocalProgressIfAvailable();
                signOutButton.gameObject.SetActive(false);
                androidLoginButton.gameObject.SetActive(true);
                androidSignUpButton.gameObject.SetActive(true);
                WireAuthEntryButtons();
                ShowWelcomePanel();
            }
        }
        else
        {
            // No session: local progress is cleared so a previous player's data is not shown to a
            // signed-out user.
            DepartmentManager.ClearLocalProgressIfAvailable();
            signOutButton.gameObject.SetActive(false);
            WireAuthEntryButtons();
            ShowWelcomePanel();
        }

        // Runs after either branch so the title reflects whatever profile, if any, was loaded.
        RefreshMainMenuTitle();
    }

    /// <summary>
    /// Clears old handlers before adding new ones, so calling this again after sign-out never
    /// stacks duplicate listeners; both buttons lead to the same target in each mode.
    /// </summary>
    private void WireAuthEntryButtons()
    {
        androidLoginButton.onClick.RemoveAllListeners();
        androidSignUpButton.onClick.RemoveAllListeners();

        if (useUsernamePasswordAuth)
        {
            androidLoginButton.onClick.AddListener(ShowWelcomePanel);
            androidSignUpButton.onClick.AddListener(ShowWelcomePanel);
            return;
        }

        androidLoginButton.onClick.AddListener(OnUnityLogin);
        androidSignUpButton.onClick.AddListener(OnUnityLogin);
    }

    /// <summary>
    /// Adds listeners without clearing them, so it is meant to run once, from Awake.
    /// </summary>
    private void WireWelcomePanelButtons()
    {
        if (registerButton != null)
        {
            registerButton.onClick.AddListener(OnRegisterSubmit);
        }

        if (signInSubmitButton != null)
        {
            signInSubmitButton.onClick.AddListener(OnSignInSubmit);
        }

        if (homeButton != null)
        {
            homeButton.onClick.AddListener(OnWelcomeHome);
        }
    }

    private void OnPlayerNameChanged(string value)
    {
        updatePlayerDetails.interactable = !string.IsNullOrWhiteSpace(value);
    }

    /// <summary>
    /// Replaces any inspector options with RoleOptions and selects the first entry.
    /// </summary>
    private void PopulateRoleDropdown()
    {
        if (roleDropdown == null)
        {
            return;
        }

        roleDropdown.ClearOptions();
        roleDropdown.AddOptions(new List<string>(RoleOptions));
        // RefreshShownValue makes the caption match the newly set value.
        roleDropdown.value = 0;
        roleDropdown.RefreshShownValue();
    }

    /// <summary>
    /// Switches to the welcome panel by hiding the main menu and the home button, then prefills
    /// remembered credentials.
    /// </summary>
    private void ShowWelcomePanel()
    {
        if (mainMenuPanel != null)
        {
            mainMenuPanel.SetActive(false);
        }

        if (welcomePanel != null)
        {
            welcomePanel.SetActive(true);
        }

        if (homeButton != null)
        {
            homeButton.gameObject.SetActive(false);
        }

        TryLoadRememberedCredentials();
    }

    private void HideWelcomePanel()
    {
        if (welcomePanel != null)
        {
            welcomePanel.SetActive(false);
        }
    }

    /// <summary>
    /// Acts only when another screen started the login; it then closes the welcome panel and hands
    /// control back to that screen as a guest.
    /// </summary>
    private void OnWelcomeHome()
    {
        if (_afterLoginProfileResolved != null)
        {
            HideWelcomePanel();
            CancelPendingMyProgressLogin();
        }
    }

    /// <summary>
    /// Sign-in handler: ignores clicks while busy, validates input locally, then disables the
    /// welcome buttons for the duration of the network call.
    /// </summary>
    private async void OnSignInSubmit()
    {
        if (_authRequestInProgress)
        {
            return;
        }

        string username = credentialUsernameField != null ? credentialUsernameField.text : string.Empty;
        string password = credentialPasswordField != null ? credentialPasswordField.text : string.Empty;

        if (!TryValidateCredentials(username, password, out string normalizedUsername, out string validationError))
        {
            DisplayError(validationError);
            return;
        }

        // Invalid input returns before the flag is set, so validation errors never lock the
        // buttons.
        _authRequestInProgress = true;
        SetWelcomeButtonsInteractable(false);

        try
        {
            // The normalized (trimmed, lowercased) username is sent, so "  Alice " and "alice"
            // sign in to the same account.
            await AuthenticationService.Instance.SignInWithUsernamePasswordAsync(normalizedUsername, password);
            await OnUsernamePasswordAuthSuccess(normalizedUsername, password);
        }
        catch (AuthenticationException authEx)
        {
            Debug.LogError($"Username/password sign-in failed: {authEx.Message}");
            DisplayError(MapAuthExceptionToMessage(authEx, isSignUp: false));
        }
        catch (RequestFailedException reqEx)
        {
            Debug.LogError($"Username/password sign-in request failed: {reqEx.Message}");
            DisplayError(MapRequestExceptionToMessage(reqEx, isSignUp: false));
        }
        catch (Exception ex)
        {
            Debug.LogError($"Username/password sign-in unexpected error: {ex.Message}");
            DisplayError("Login failed. Please try again.");
        }
        finally
        {
            // Runs on success and on every caught failure, so the buttons are always re-enabled.
            _authRequestInProgress = false;
            SetWelcomeButtonsInteractable(true);
        }
    }

    /// <summary>
    /// Same flow as OnSignInSubmit, but creates the account; the error mapping is told it is a
    /// sign-up.
    /// </summary>
    private async void OnRegisterSubmit()
    {
        if (_authRequestInProgress)
        {
            return;
        }

        string username = credentialUsernameField != null ? credentialUsernameField.text : string.Empty;
        string password = credentialPasswordField != null ? credentialPasswordField.text : string.Empty;

        if (!TryValidateCredentials(username, password, out string normalizedUsername, out string validationError))
        {
            DisplayError(validationError);
            return;
        }

        _authRequestInProgress = true;
        SetWelcomeButtonsInteractable(false);

        try
        {
            // A successful sign-up also leaves the player signed in, so the same success path and
            // profile resolution follow.
            await AuthenticationService.Instance.SignUpWithUsernamePasswordAsync(normalizedUsername, password);
            await OnUsernamePasswordAuthSuccess(normalizedUsername, password);
        }
        catch (AuthenticationException authEx)
        {
            Debug.LogError($"Username/password sign-up failed: {authEx.Message}");
            DisplayError(MapAuthExceptionToMessage(authEx, isSignUp: true));
        }
        catch (RequestFailedException reqEx)
        {
            Debug.LogError($"Username/password sign-up request failed: {reqEx.Message}");
            DisplayError(MapRequestExceptionToMessage(reqEx, isSignUp: true));
        }
        catch (Exception ex)
        {
            Debug.LogError($"Username/password sign-up unexpected error: {ex.Message}");
            DisplayError("Sign up failed. Please try again.");
        }
        finally
        {
            _authRequestInProgress = false;
            SetWelcomeButtonsInteractable(true);
        }
    }

    /// <summary>
    /// Shared success path: stores or clears remembered credentials, switches the buttons to the
    /// signed-in state, then resolves the cloud profile.
    /// </summary>
    private async Task OnUsernamePasswordAuthSuccess(string username, string password)
    {
        MaybeSaveRememberedCredentials(username, password);
        HideWelcomePanel();
        // The fields are emptied after saving, so a typed password is not left in the hidden
        // panel.
        ClearCredentialFields();
        androidLoginButton.gameObject.SetActive(false);
        androidSignUpButton.gameObject.SetActive(false);
        signOutButton.gameObject.SetActive(true);
        await ResolveProfileAfterLogin();
        Debug.Log("Username/password auth success.");
    }

    /// <summary>
    /// Prefills the welcome fields from PlayerPrefs and sets the toggle to match whether a username
    /// was stored.
    /// </summary>
    private void TryLoadRememberedCredentials()
    {
        string storedUsername = PlayerPrefs.GetString(RememberUsernameKey, string.Empty);
        // No stored username means Remember me was not chosen, so the toggle is shown off and the
        // fields are left as they are.
        if (string.IsNullOrEmpty(storedUsername))
        {
            if (rememberMeToggle != null)
            {
                rememberMeToggle.isOn = false;
            }

            return;
        }

        // The password field gets whatever decodes from the stored entry, or empty when the entry
        // is missing or malformed.
        string storedPassword = DecodeRememberedPassword(PlayerPrefs.GetString(RememberPasswordKey, string.Empty));

        if (credentialUsernameField != null)
        {
            credentialUsernameField.text = storedUsername;
        }

        if (credentialPasswordField != null)
        {
            credentialPasswordField.text = storedPassword;
        }

        if (rememberMeToggle != null)
        {
            rememberMeToggle.isOn = true;
        }
    }

    /// <summary>
    /// A missing toggle counts as unchecked, so nothing stays stored unless the user opted in.
    /// </summary>
    private void MaybeSaveRememberedCredentials(string username, string password)
    {
        if (rememberMeToggle != null && rememberMeToggle.isOn)
        {
            SaveRememberedCredentials(username, password);
        }
        else
        {
            ClearRememberedCredentials();
        }
    }

    /// <summary>
    /// Stores only the username and removes any stored password entry, then flushes PlayerPrefs to
    /// disk.
    /// </summary>
    private static void SaveRememberedCredentials(string username, string password)
    {
        PlayerPrefs.SetString(RememberUsernameKey, username ?? string.Empty);
        PlayerPrefs.DeleteKey(RememberPasswordKey);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Removes both keys and saves right away, so an unchecked toggle forgets prior data before the
    /// next launch.
    /// </summary>
    private static void ClearRememberedCredentials()
    {
        PlayerPrefs.DeleteKey(RememberUsernameKey);
        PlayerPrefs.DeleteKey(RememberPasswordKey);
        PlayerPrefs.Save();
    }

    private static string EncodeRememberedPassword(string password)
    {
        if (string.IsNullOrEmpty(password))
        {
            return string.Empty;
        }

        return Convert.ToBase64String(Encoding.UTF8.GetBytes(password));
    }

    /// <summary>
    /// Reverses Base64 over UTF-8 bytes; empty input gives empty output without touching the
    /// decoder.
    /// </summary>
    private static string DecodeRememberedPassword(string encoded)
    {
        if (string.IsNullOrEmpty(encoded))
        {
            return string.Empty;
        }

        // A malformed entry throws FormatException, which is turned into an empty password instead
        // of breaking the panel.
        try
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
        }
        catch (FormatException)
        {
            return string.Empty;
        }
    }

    private void ClearCredentialFields()
    {
        if (credentialUsernameField != null)
        {
            credentialUsernameField.text = string.Empty;
        }

        if (credentialPasswordField != null)
        {
            credentialPasswordField.text = string.Empty;
        }
    }

    private void SetWelcomeButtonsInteractable(bool interactable)
    {
        if (registerButton != null)
        {
            registerButton.interactable = interactable;
        }

        if (signInSubmitButton != null)
        {
            signInSubmitButton.interactable = interactable;
        }

        if (homeButton != null)
        {
            homeButton.interactable = interactable;
        }
    }

    /// <summary>
    /// Runs the checks in order and stops at the first failure, giving one message;
    /// normalizedUsername is set even when a later password check fails.
    /// </summary>
    private static bool TryValidateCredentials(
        string username,
        string password,
        out string normalizedUsername,
        out string error)
    {
        normalizedUsername = string.Empty;
        error = null;

        if (string.IsNullOrWhiteSpace(username))
        {
            error = "Please enter a username.";
            return false;
        }

        // Normalizing before the length check means surrounding spaces do not count: "  Bob.smith
        // " becomes "bob.smith", nine characters, which passes.
        normalizedUsername = username.Trim().ToLowerInvariant();
        if (normalizedUsername.Length < 3 || normalizedUsername.Length > 20)
        {
            error = "Username must be 3–20 characters.";
            return false;
        }

        // Uppercase input already passed, because it was lowercased above; only symbols outside .
        // - @ _ and non-ASCII letters are rejected here.
        if (!UsernameAllowedRegex.IsMatch(normalizedUsername))
        {
            error = "Username can only use letters, numbers, and . - @ _";
            return false;
        }

        if (string.IsNullOrEmpty(password))
        {
            error = "Please enter a password.";
            return false;
        }

        // The password is not trimmed, so leading or trailing spaces count toward the 8–30 length
        // limit.
        if (password.Length < 8 || password.Length > 30)
        {
            error = "Password must be 8–30 characters.";
            return false;
        }

        // Each character lands in exactly one class, with anything that is not upper, lower or
        // digit, spaces included, counted as a symbol.
        bool hasUpper = false;
        bool hasLower = false;
        bool hasDigit = false;
        bool hasSymbol = false;
        foreach (char ch in password)
        {
            if (char.IsUpper(ch)) { hasUpper = true; }
            else if (char.IsLower(ch)) { hasLower = true; }
            else if (char.IsDigit(ch)) { hasDigit = true; }
            else { hasSymbol = true; }
        }

        // All four classes are required: "Abcdef1!" passes, while "abcdefg1" fails for lacking
        // both upper case and a symbol.
        if (!hasUpper || !hasLower || !hasDigit || !hasSymbol)
        {
            error = "Password needs upper, lower, number, and symbol.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Maps known authentication error codes to user messages; the wording for invalid parameters
    /// depends on whether this was a sign-up or a sign-in.
    /// </summary>
    private static string MapAuthExceptionToMessage(AuthenticationException ex, bool isSignUp)
    {
        if (ex.ErrorCode == AuthenticationErrorCodes.InvalidParameters)
        {
            return isSignUp
                ? "That username or password is invalid."
                : "Username or password is incorrect.";
        }

        if (ex.ErrorCode == AuthenticationErrorCodes.ClientInvalidUserState)
        {
            return "Already signed in. Please sign out first.";
        }

        if (ex.ErrorCode == AuthenticationErrorCodes.BannedUser)
        {
            return "This account is not allowed to sign in.";
        }

        return isSignUp ? "Sign up failed. Please try again." : "Login failed. Please try again.";
    }

    /// <summary>
    /// Transport errors are tested first by error code; the other cases match lowercased substrings
    /// of the service message, so their order decides which text wins.
    /// </summary>
    private static string MapRequestExceptionToMessage(RequestFailedException ex, bool isSignUp)
    {
        if (ex.ErrorCode == CommonErrorCodes.TransportError)
        {
            return "Network error. Check your connection.";
        }

        // A null message becomes empty, so the Contains checks below simply fall through to the
        // generic text.
        string message = (ex.Message ?? string.Empty).ToLowerInvariant();
        if (message.Contains("already exists") || message.Contains("username is already"))
        {
            return "That username is already taken.";
        }

        if (message.Contains("invalid credentials") ||
            message.Contains("incorrect") ||
            message.Contains("wrong password") ||
            message.Contains("not found"))
        {
            return "Username or password is incorrect.";
        }

        // "conflict" and "taken" are only treated as a duplicate username on sign-up; on sign-in
        // they fall through to the generic failure.
        if (isSignUp && (message.Contains("conflict") || message.Contains("taken")))
        {
            return "That username is already taken.";
        }

        return isSignUp ? "Sign up failed. Please try again." : "Login failed. Please try again.";
    }

    /// <summary>
    /// Public entry for other screens: the optional callback receives true once a complete profile
    /// exists, or false when setup is still needed.
    /// </summary>
    public void StartUnityLogin(Action<bool> onProfileResolved = null)
    {
        _afterLoginProfileResolved = onProfileResolved;

        // In username mode the progress screen is hidden so the welcome panel can take over;
        // CancelPendingMyProgressLogin brings it back.
        if (useUsernamePasswordAuth)
        {
            if (MyProgressUI.Instance != null)
            {
                MyProgressUI.Instance.gameObject.SetActive(false);
            }

            ShowWelcomePanel();
            return;
        }

        OnUnityLogin();
    }

    /// <summary>
    /// Opens the browser sign-in; its result arrives later through the SignedIn or SignInFailed
    /// events, so only start-up failures are caught here.
    /// </summary>
    private async void OnUnityLogin()
    {
        try
        {
            await PlayerAccountService.Instance.StartSignInAsync();
        }
        catch (Exception ex)
        {
            Debug.LogError($"Unity Player Account Sign-In initialization failed: {ex.Message}");
            CancelPendingMyProgressLogin();
        }
    }

    /// <summary>
    /// Raised after browser sign-in; the Player Accounts access token is exchanged for a game
    /// session.
    /// </summary>
    private async void OnPlayerAccountSignedIn()
    {
        string accessToken = PlayerAccountService.Instance.AccessToken;
        await SignInWithUnityAsync(accessToken);
    }

    /// <summary>
    /// Browser sign-in failed: a waiting caller is released as a guest and a notification is shown.
    /// </summary>
    private void OnPlayerAccountSignInFailed(RequestFailedException ex)
    {
        Debug.LogError($"Unity Player Account Sign-In Failed: {ex.Message}");
        CancelPendingMyProgressLogin();
        DisplayError("Unity Login failed. Please try again.");
    }

    /// <summary>
    /// Links the Player Accounts token to Unity Authentication, then follows the same signed-in UI
    /// and profile steps as the username path.
    /// </summary>
    private async Task SignInWithUnityAsync(string accessToken)
    {
        try
        {
            await AuthenticationService.Instance.SignInWithUnityAsync(accessToken);
            androidLoginButton.gameObject.SetActive(false);
            androidSignUpButton.gameObject.SetActive(false);
            signOutButton.gameObject.SetActive(true);
            await ResolveProfileAfterLogin();
            Debug.Log("Unity Login Success!");
        }
        catch (RequestFailedException ex)
        {
            Debug.LogError($"Unity Sign-In Failed: {ex.Message}");
            CancelPendingMyProgressLogin();
            DisplayError("Failed to link account with game.");
        }
    }

    /// <summary>
    /// Drops the pending callback without invoking it; the progress screen is reopened with a guest
    /// notice only if a caller was actually waiting.
    /// </summary>
    private void CancelPendingMyProgressLogin()
    {
        bool hadPending = _afterLoginProfileResolved != null;
        _afterLoginProfileResolved = null;

        if (hadPending && MyProgressUI.Instance != null)
        {
            MyProgressUI.Instance.gameObject.SetActive(true);
            MyProgressUI.Instance.ShowGuestNotice();
        }
    }

    /// <summary>
    /// Decides the post-login screen: an existing cloud profile goes to the main menu, while a
    /// missing profile or any failure goes to username setup.
    /// </summary>
    private async Task ResolveProfileAfterLogin()
    {
        // Falls back to a scene search when no reference was assigned, and caches the result for
        // UpdatePlayerName.
        if (profileCloudSync == null)
        {
            profileCloudSync = FindFirstObjectByType<ProfileCloudSync>();
        }

        if (profileCloudSync == null)
        {
            Debug.LogWarning("ProfileCloudSync not found; showing username panel.");
            ShowUsernameSetup();
            NotifyAfterLoginProfileResolved(false);
            return;
        }

        try
        {
            (bool hasProfile, string playerName, string playerRole) = await profileCloudSync.TryGetPlayerProfile();

            // Progress is synced before any panel changes; an exception here is caught below and
            // also leads to username setup.
            if (DepartmentManager.Instance != null)
            {
                await DepartmentManager.Instance.SyncProgressFromCloudAsync();
            }

            if (hasProfile)
            {
                CachedPlayerName = playerName;
                CachedPlayerRole = playerRole;
                usernamePanel.SetActive(false);

                // When another screen is waiting, the main menu stays closed so that screen's
                // callback decides what is shown.
                if (_afterLoginProfileResolved == null && mainMenuPanel != null)
                {
                    mainMenuPanel.SetActive(true);
                }

                RefreshMainMenuTitle();
                Debug.Log($"Loaded existing profile from cloud: {playerName} / {playerRole}");
                NotifyAfterLoginProfileResolved(true);
            }
            else
            {
                ShowUsernameSetup();
                NotifyAfterLoginProfileResolved(false);
            }
        }
        catch (Exception ex)
        {
            // Cloud read errors are handled like a missing profile, so the player can still enter
            // a name and continue.
            Debug.LogError($"Failed to load profile from cloud: {ex.Message}");
            ShowUsernameSetup();
            NotifyAfterLoginProfileResolved(false);
        }
    }

    /// <summary>
    /// Hides the welcome panel and main menu, then opens the name and role inputs with an empty
    /// name field.
    /// </summary>
    private void ShowUsernameSetup()
    {
        HideWelcomePanel();
        if (mainMenuPanel != null)
        {
            mainMenuPanel.SetActive(false);
        }

        playerNameField.text = string.Empty;
        playerNameField.gameObject.SetActive(true);
        if (roleDropdown != null)
        {
            roleDropdown.gameObject.SetActive(true);
        }

        usernamePanel.SetActive(true);
    }

    /// <summary>
    /// On false the callback is kept, so after username setup NotifyProfileSetupCompleted can call
    /// it again with true; a caller may therefore see false then true.
    /// </summary>
    private void NotifyAfterLoginProfileResolved(bool profileComplete)
    {
        Action<bool> callback = _afterLoginProfileResolved;
        if (profileComplete)
        {
            _afterLoginProfileResolved = null;
        }

        callback?.Invoke(profileComplete);
    }

    /// <summary>
    /// Invokes the waiting callback with true and clears it first, so it runs at most once more.
    /// </summary>
    private void NotifyProfileSetupCompleted()
    {
        Action<bool> callback = _afterLoginProfileResolved;
        _afterLoginProfileResolved = null;
        callback?.Invoke(true);
    }

    /// <summary>
    /// Saves the entered name and selected role, caches them, hides the setup inputs, then either
    /// completes a pending login or opens the main menu.
    /// </summary>
    public async void UpdatePlayerName()
    {
        if (string.IsNullOrWhiteSpace(playerNameField.text))
        {
            DisplayError("Please enter unique player name");
            return;
        }

        // The index is bounds-checked against the options list; an empty or out-of-range selection
        // keeps the first role.
        string selectedRole = RoleOptions[0];
        if (roleDropdown != null && roleDropdown.options.Count > 0 && roleDropdown.value >= 0 && roleDropdown.value < roleDropdown.options.Count)
        {
            selectedRole = roleDropdown.options[roleDropdown.value].text;
        }

        try
        {
            string playerName = playerNameField.text.Trim();

            if (profileCloudSync == null)
            {
                profileCloudSync = FindFirstObjectByType<ProfileCloudSync>();
            }

            // Name and role are saved one after the other; if the role save throws, the name is
            // already saved but the cache and panels stay unchanged.
            if (profileCloudSync != null)
            {
                await profileCloudSync.SavePlayerName(playerName);
                await profileCloudSync.SavePlayerRole(selectedRole);
            }
            else
            {
                Debug.LogWarning("ProfileCloudSync not found; player name and role were not saved to cloud.");
            }

            // The cache is updated even without a cloud sync component, so the title still shows
            // the name for this session.
            CachedPlayerName = playerName;
            CachedPlayerRole = selectedRole;
            RefreshMainMenuTitle();
            playerNameField.gameObject.SetActive(false);
            if (roleDropdown != null)
            {
                roleDropdown.gameObject.SetActive(false);
            }

            usernamePanel.SetActive(false);

            // A waiting caller takes over the screen, so the main menu stays hidden while it is
            // notified.
            if (_afterLoginProfileResolved != null)
            {
                if (mainMenuPanel != null)
                {
                    mainMenuPanel.SetActive(false);
                }

                NotifyProfileSetupCompleted();
            }
            else
            {
                mainMenuPanel.SetActive(true);
            }
        }
        catch (Exception ex)
        {
            Debug.LogError($"Failed to update player details: {ex.Message}");
            DisplayError("Failed to update player details. Please try again.");
        }
    }

    /// <summary>
    /// Drops the pending callback first so nothing is notified during sign-out, then clears every
    /// session and local profile state before returning to the welcome panel.
    /// </summary>
    public void SignOut()
    {
        _afterLoginProfileResolved = null;
        // The session token is cleared as well, so SessionTokenExists is false on the next launch
        // and Awake does not resume this session.
        AuthenticationService.Instance.SignOut(false);
        AuthenticationService.Instance.ClearSessionToken();
        PlayerAccountService.Instance.SignOut();
        CachedPlayerName = string.Empty;
        CachedPlayerRole = string.Empty;
        DepartmentManager.ClearLocalProgressIfAvailable();

        if (usernamePanel != null)
        {
            usernamePanel.SetActive(false);
        }

        signOutButton.gameObject.SetActive(false);
        androidLoginButton.gameObject.SetActive(true);
        androidSignUpButton.gameObject.SetActive(true);
        // Entry buttons are rewired because the auth mode decides their target.
        WireAuthEntryButtons();
        ShowWelcomePanel();
        RefreshMainMenuTitle();
    }

    /// <summary>
    /// Shows a personalized title only when signed in with a cached name; a signed-in player with
    /// no profile yet still sees "Main Menu".
    /// </summary>
    private void RefreshMainMenuTitle()
    {
        if (mainMenuTitleText == null)
        {
            return;
        }

        bool signedIn = AuthenticationService.Instance != null &&
                        AuthenticationService.Instance.IsSignedIn &&
                        !string.IsNullOrWhiteSpace(CachedPlayerName);

        mainMenuTitleText.text = signedIn
            ? $"Welcome {CachedPlayerName}"
            : "Main Menu";

        mainMenuTitleText.color = signedIn ? signedInTitleColor : signedOutTitleColor;
    }

    /// <summary>
    /// Shows the message and restarts the hide timer, so each new error gets its own full display
    /// time.
    /// </summary>
    public void DisplayError(string error)
    {
        if (notificationText != null)
        {
            notificationText.text = error;
        }

        // Stopping the old coroutine keeps an earlier timer from hiding a newer message: errors at
        // 0 s and 1.5 s keep the panel open until about 3.5 s.
        if (_errorNotificationCoroutine != null)
        {
            StopCoroutine(_errorNotificationCoroutine);
        }

        _errorNotificationCoroutine = StartCoroutine(ErrorNotification());
    }

    /// <summary>
    /// Shows the panel, waits two seconds of scaled game time, then hides it.
    /// </summary>
    private IEnumerator ErrorNotification()
    {
        if (notificationPanel != null)
        {
            notificationPanel.SetActive(true);
        }

        yield return new WaitForSeconds(2);

        if (notificationPanel != null)
        {
            notificationPanel.SetActive(false);
        }

     // Clearing the handle at the end means a later DisplayError has nothing to stop.
     _errorNotificationCoroutine = null;
    }
}
