/*
 * Runs a one-time page that either creates a new cloud salon account or links an existing one, and
 * both paths are gated by an SMS code. Bound fields feed RefreshChecklist, which recomputes the
 * Has* flags and the mismatch flag on every edit. In create mode, SendOtpAsync requests an
 * activation code tied to this device and keeps the returned challenge id. CreateAccountAsync then
 * verifies that code, registers the owner, logs in and registers the device. In link mode,
 * SendOtpAsync requests a POS login code, and LinkExistingAsync verifies that code and the
 * credentials. Both success paths save the salon id and phone, update the POS and QR options, try
 * a subscription sync, store the passcode as the admin PIN, and end in FinishRegistration.
 */
using System.Net.NetworkInformation;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SalonCheckin.Configuration;
using SalonCheckin.Helpers;
using SalonCheckin.Services.Interfaces;
using SalonCheckin.Services.Onboarding;
using SalonCheckin.Services.Subscription;
using SalonCheckin.State;

namespace SalonCheckin.ViewModels;

public partial class CloudRegisterViewModel : PageViewModelBase
{
    private readonly CloudRegistrationApiClient _api;
    private readonly ISettingsService _settings;
    private readonly SalonCheckinPosApiOptions _posApiOptions;
    private readonly QrCheckInOptions _qrOptions;
    private readonly CheckinSubscriptionCoordinator _subscription;
    private readonly FirstRunOnboardingStore _firstRun;
    private readonly IAppToastService _toast;
    private readonly DeviceIdentityService _devices;
    private readonly CloudSessionStore _session;

    /// <summary>
    /// Filled by SendOtpAsync in create mode from the activation response, and cleared by ResetOtp.
    /// CreateAccountAsync refuses to continue while it is blank, so a successful create-mode
    /// SendOtpAsync must come first.
    /// </summary>
    private string _challengeId = string.Empty;
    private string _deviceId = string.Empty;
    /// <summary>
    /// Once true, salon name edits stop regenerating StoreId. Nothing in this class sets it back to
    /// false, so it stays on for the life of this instance.
    /// </summary>
    private bool _storeIdManuallyEdited;

    public CloudRegisterViewModel(
        CloudRegistrationApiClient api,
        ISettingsService settings,
        SalonCheckinPosApiOptions posApiOptions,
        QrCheckInOptions qrOptions,
        CheckinSubscriptionCoordinator subscription,
        FirstRunOnboardingStore firstRun,
        IAppToastService toast,
        DeviceIdentityService devices,
        CloudSessionStore session)
    {
        _api = api;
        _settings = settings;
        _posApiOptions = posApiOptions;
        _qrOptions = qrOptions;
        _subscription = subscription;
        _firstRun = firstRun;
        _toast = toast;
        _devices = devices;
        _session = session;
        Title = "Create salon account";
        Subtitle = "One-time setup for Salon Check-in";
        // Prefill also runs on every Load, so saved settings are re-read each time the page is
        // shown.
        Prefill();
    }

    [ObservableProperty]
    private bool _isOtpSent;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private bool _isFirstRun;

    [ObservableProperty]
    private bool _isLinkMode;

    [ObservableProperty]
    private string _salonName = string.Empty;

    [ObservableProperty]
    private string _storeId = string.Empty;

    [ObservableProperty]
    private string _username = string.Empty;

    [ObservableProperty]
    private string _phone = string.Empty;

    [ObservableProperty]
    private string _passcode = string.Empty;

    [ObservableProperty]
    private string _confirmPasscode = string.Empty;

    [ObservableProperty]
    private string _otpCode = string.Empty;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private bool _hasInternet;

    [ObservableProperty]
    private bool _hasSalonName;

    [ObservableProperty]
    private bool _hasUsername;

    [ObservableProperty]
    private bool _hasPhone;

    [ObservableProperty]
    private bool _hasPasscode;

    [ObservableProperty]
    private bool _hasOtpReady;

    [ObservableProperty]
    private bool _hasLinkSalonId;

    [ObservableProperty]
    private bool _isPasscodeVisible;

    [ObservableProperty]
    private bool _passcodesDoNotMatch;

    /// <summary>
    /// These two are computed rather than observable, so every handler that changes IsLinkMode or
    /// IsOtpSent raises their change notifications by hand.
    /// </summary>
    public bool CanFinishCreate => !IsLinkMode && IsOtpSent;

    public bool CanFinishLink => IsLinkMode && IsOtpSent;

    public void Load()
    {
        IsFirstRun = _firstRun.IsFirstRunSession;
        // The generated setter only notifies when the value actually changes. ApplyTitles is
        // therefore called directly, because IsFirstRun may have changed while link mode stayed
        // false.
        IsLinkMode = false;
        ApplyTitles();
        Prefill();
        RefreshChecklist();
        OnPropertyChanged(nameof(CanFinishCreate));
        OnPropertyChanged(nameof(CanFinishLink));
    }

    private void ApplyTitles()
    {
        // Link mode takes priority over first run, and first run takes priority over the default
        // titles.
        if (IsLinkMode)
        {
            Title = "Link existing account";
            Subtitle = "Verify with Salon ID, username, phone, passcode, and SMS code.";
            return;
        }

        if (IsFirstRun)
        {
            Title = "Set up Check-in";
            Subtitle = "Create a new account or link one you already have. Registration is required.";
            return;
        }

        Title = "Create salon account";
        Subtitle = "Internet + cell phone required. Creates your Salon ID on cymerex.";
    }

    private void Prefill()
    {
        var current = _settings.Current;
        // Only non-blank saved values overwrite the fields. Assigning SalonName runs
        // OnSalonNameChanged, which may already fill StoreId from the name before the checks
        // below.
        if (!string.IsNullOrWhiteSpace(current.SalonName))
        {
            SalonName = current.SalonName;
        }

        // A saved SalonId overrides any id derived from the name, and it is marked as manual so
        // later name edits leave it alone. Without a saved id, one is generated only while StoreId
        // is still empty.
        if (!string.IsNullOrWhiteSpace(current.SalonId))
        {
            _storeIdManuallyEdited = true;
            StoreId = current.SalonId.Trim();
        }
        else if (!string.IsNullOrWhiteSpace(SalonName) && string.IsNullOrWhiteSpace(StoreId))
        {
            StoreId = SalonIdGenerator.FromSalonName(SalonName);
        }

        StatusMessage = string.Empty;
        IsOtpSent = false;
        OtpCode = string.Empty;
    }

    partial void OnSalonNameChanged(string value)
    {
        // While the id has not been edited, StoreId follows the name, and a blank name clears it.
        // The assignment fires OnStoreIdChanged, which compares against FromSalonName of the same
        // name.
        if (!_storeIdManuallyEdited)
        {
            StoreId = string.IsNullOrWhiteSpace(value)
                ? string.Empty
                : SalonIdGenerator.FromSalonName(value);
        }

        RefreshChecklist();
    }

    partial void OnStoreIdChanged(string value)
    {
        // The flag latches on when the typed id differs, ignoring case and outer spaces, from the
        // id FromSalonName gives for the current name. A blank id, or typing the generated one
        // back, leaves the flag unchanged. With no salon name, no id edit sets it.
        if (!string.IsNullOrWhiteSpace(SalonName))
        {
            var expected = SalonIdGenerator.FromSalonName(SalonName);
            if (!string.Equals(value?.Trim(), expected, StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(value))
            {
                _storeIdManuallyEdited = true;
            }
        }

        RefreshChecklist();
    }

    partial void OnUsernameChanged(string value) => RefreshChecklist();

    partial void OnPhoneChanged(string value) => RefreshChecklist();

    partial void OnPasscodeChanged(string value) => RefreshChecklist();

    partial void OnConfirmPasscodeChanged(string value) => RefreshChecklist();

    partial void OnOtpCodeChanged(string value) => RefreshChecklist();

    partial void OnIsOtpSentChanged(bool value)
    {
        RefreshChecklist();
        OnPropertyChanged(nameof(CanFinishCreate));
        OnPropertyChanged(nameof(CanFinishLink));
    }

    partial void OnIsLinkModeChanged(bool value)
    {
        ApplyTitles();
        RefreshChecklist();
        OnPropertyChanged(nameof(CanFinishCreate));
        OnPropertyChanged(nameof(CanFinishLink));
    }

    private void RefreshChecklist()
    {
        // Reports whether any network connection is available. It does not check that the cloud
        // service can be reached, and it is re-polled on every refresh.
        HasInternet = NetworkInterface.GetIsNetworkAvailable();
        HasSalonName = !string.IsNullOrWhiteSpace(SalonName) && !string.IsNullOrWhiteSpace(StoreId);
        HasUsername = !string.IsNullOrWhiteSpace(Username);
        // Only digits are counted, so "(555) 123-4567" gives 10 digits and passes.
        HasPhone = PhoneDigits(Phone).Length >= 10;

        // Non-digits are stripped here, so "12a34" counts as 4 digits on the checklist even though
        // SendOtpAsync rejects it because the digits differ from the trimmed input.
        var digits = new string((Passcode ?? string.Empty).Where(char.IsDigit).ToArray());
        var confirm = new string((ConfirmPasscode ?? string.Empty).Where(char.IsDigit).ToArray());
        // Link mode needs only a 4–6 digit passcode. Create mode also requires the confirmation
        // digits to match.
        HasPasscode = IsLinkMode
            ? digits.Length is >= 4 and <= 6
            : digits.Length is >= 4 and <= 6 && digits == confirm;
        // The mismatch warning stays off until the confirmation field contains at least one digit.
        PasscodesDoNotMatch = !IsLinkMode && confirm.Length > 0 && digits != confirm;
        HasOtpReady = IsOtpSent && !string.IsNullOrWhiteSpace(OtpCode);
        HasLinkSalonId = !string.IsNullOrWhiteSpace(StoreId);
    }

    private static string PhoneDigits(string? phone) =>
        new((phone ?? string.Empty).Where(char.IsDigit).ToArray());

    [RelayCommand]
    private void RefreshInternet()
    {
        RefreshChecklist();
    }

    [RelayCommand]
    private void TogglePasscodeVisibility()
    {
        IsPasscodeVisible = !IsPasscodeVisible;
    }

    [RelayCommand]
    private void ShowCreateMode()
    {
        // Switching modes always drops any pending code and challenge id, so a code requested in
        // one mode cannot finish the other.
        IsLinkMode = false;
        ResetOtp();
    }

    [RelayCommand]
    private void ShowLinkMode()
    {
        IsLinkMode = true;
        ResetOtp();
    }

    private void ResetOtp()
    {
        _challengeId = string.Empty;
        IsOtpSent = false;
        OtpCode = string.Empty;
        StatusMessage = string.Empty;
        RefreshChecklist();
    }

    [RelayCommand]
    private void Back()
    {
        // During first run this command does nothing, so the user cannot leave the page through
        // it.
        if (IsFirstRun)
        {
            return;
        }

        App?.TransitionTo(AppState.SalonInfo, false);
    }

    [RelayCommand]
    private async Task LinkExistingAsync()
    {
        // Stops overlapping runs. When CreateAccountAsync calls this method, IsBusy is not yet set
        // there, so this guard lets that call through.
        if (IsBusy)
        {
            return;
        }

        var id = (StoreId ?? string.Empty).Trim();
        var username = (Username ?? string.Empty).Trim();
        var phone = (Phone ?? string.Empty).Trim();
        // The passcode keeps only its digits for both the length check and the server login.
        var pass = new string((Passcode ?? string.Empty).Where(char.IsDigit).ToArray());

        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(username) ||
            PhoneDigits(phone).Length < 10)
        {
            StatusMessage = "Enter Salon ID, username, and the phone on the account.";
            return;
        }

        if (pass.Length is < 4 or > 6)
        {
            StatusMessage = "Passcode must be 4–6 digits — same PIN as admin settings.";
            return;
        }

        // Only a non-blank code is required here. IsOtpSent itself is not checked.
        if (string.IsNullOrWhiteSpace(OtpCode))
        {
            StatusMessage = "Enter the SMS code.";
            return;
        }

        IsBusy = true;
        StatusMessage = "Verifying SMS code…";

        try
        {
            // When StoreTesterAccounts.Matches is true, all server calls are skipped and the typed
            // id is used as is. Settings, options, the PIN and the finish steps still run.
            var testerLink = StoreTesterAccounts.Matches(id, username, phone, pass);
            var canonicalId = id;

            if (!testerLink)
            {
                // ConfigureAwait(true) resumes on the UI thread, which is needed because bound
                // properties are set after each await.
                var (otpOk, otpStatus, otpBody) = await _api
                    .VerifyPosLoginOtpAsync(id, phone, OtpCode.Trim())
                    .ConfigureAwait(true);

                if (!otpOk)
                {
                    // A status of 0 is treated as no connection. Otherwise the server's error or
                    // message text is shown when present.
                    StatusMessage = otpStatus == 0
                        ? "No internet. Check your connection and try again."
                        : CloudRegistrationApiClient.ReadJsonString(otpBody, "error", "message")
                          ?? "Invalid or expired code. Request a new SMS code.";
                    return;
                }

                StatusMessage = "Checking username and passcode…";
                var loginJson = await _api
                    .LoginAsync(id, username, pass)
                    .ConfigureAwait(true);

                // A blank login response counts as wrong credentials, even though the SMS code was
                // accepted.
                if (string.IsNullOrWhiteSpace(loginJson))
                {
                    StatusMessage = "SMS matched, but username or passcode is wrong.";
                    return;
                }

                // The id from the verify response's storeId field becomes the saved id, with the
                // typed id as fallback. The session token is read from the login response.
                canonicalId = CloudRegistrationApiClient.ReadJsonString(otpBody, "storeId") ?? id;
                await TryRegisterDeviceAsync(
                        canonicalId,
                        CloudRegistrationApiClient.ReadJsonString(loginJson, "token", "accessToken",
                            "verificationToken"))
                    .ConfigureAwait(true);
            }

            // Settings are written only after every server check passes. A blank SalonName leaves
            // the saved name untouched.
            _settings.UpdateSetting(s =>
            {
                if (!string.IsNullOrWhiteSpace(SalonName))
                {
                    s.SalonName = SalonName.Trim();
                }

                s.SalonId = canonicalId;
                s.SalonPhone = phone;
            });

            // Both option objects are kept in step with the saved id.
            _posApiOptions.SalonId = canonicalId;
            _qrOptions.SalonId = canonicalId;

            try
            {
                // Any exception from the sync is swallowed, so linking still completes.
                await _subscription.SyncAsync(canonicalId).ConfigureAwait(true);
            }
            catch
            {
                // Subscription status can sync later.
            }

            // At this point pass holds 4–6 digits, so the PIN is always applied here.
            ApplyLocalAdminPin(pass);
            FinishRegistration($"Account linked. Salon ID: {canonicalId}.");
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task SendOtpAsync()
    {
        if (IsBusy)
        {
            return;
        }

        // Refreshed first so that HasInternet is current for the check below.
        RefreshChecklist();
        if (!HasInternet)
        {
            StatusMessage = "Connect to the internet, then try again.";
            return;
        }

        // The confirmation field is required only in create mode.
        if (string.IsNullOrWhiteSpace(Username) ||
            string.IsNullOrWhiteSpace(StoreId) ||
            string.IsNullOrWhiteSpace(Phone) ||
            string.IsNullOrWhiteSpace(Passcode) ||
            (!IsLinkMode && string.IsNullOrWhiteSpace(ConfirmPasscode)))
        {
            StatusMessage = "Fill Salon ID, username, phone, and passcode.";
            return;
        }

        var passTrim = Passcode.Trim();
        var digits = new string(passTrim.Where(char.IsDigit).ToArray());
        // The trimmed input must be digits only. " 1234 " trims to "1234" and passes, while "12
        // 34" yields digits "1234", which differ from the input, so it is rejected.
        if (digits.Length is < 4 or > 6 || digits != passTrim)
        {
            StatusMessage = "Passcode must be 4–6 digits — same PIN as admin settings.";
            return;
        }

        if (!IsLinkMode)
        {
            var confirmTrim = ConfirmPasscode.Trim();
            var confirmDigits = new string(confirmTrim.Where(char.IsDigit).ToArray());
            // Only the digits of the confirmation are compared, so "12-34" matches a passcode of
            // "1234".
            if (digits != confirmDigits)
            {
                StatusMessage = "Passcodes do not match.";
                return;
            }
        }

        IsBusy = true;
        StatusMessage = "Sending SMS code…";

        try
        {
            // When TryHandleOtpRequest returns true, no network call is made. On success the code
            // is marked sent and OtpCode is filled with a fixed value.
            if (StoreTesterAccounts.TryHandleOtpRequest(
                    StoreId,
                    Username,
                    Phone,
                    Passcode,
                    out var testerOtpOk,
                    out var testerOtpMsg))
            {
                if (!testerOtpOk)
                {
                    StatusMessage = testerOtpMsg;
                    return;
                }

                IsOtpSent = true;
                OtpCode = "2468";
                StatusMessage = testerOtpMsg;
                return;
            }

            // Link mode keeps no challenge id. LinkExistingAsync later verifies the code using the
            // Salon ID and phone.
            if (IsLinkMode)
            {
                var (ok, status, body) = await _api.RequestPosLoginOtpAsync(
                        StoreId.Trim(),
                        Phone.Trim(),
                        Username.Trim())
                    .ConfigureAwait(true);

                if (!ok)
                {
                    // Known statuses map to fixed messages. Any other status shows the server's
                    // error or message text, or a generic hint.
                    StatusMessage = status switch
                    {
                        429 => "Too many attempts. Wait a minute and try again.",
                        404 => "No account matches that Salon ID and phone.",
                        0 => "No internet or SMS unavailable. Check your connection and try again.",
                        _ => CloudRegistrationApiClient.ReadJsonString(body, "error", "message")
                             ?? "Could not send the SMS code. Check Salon ID and phone.",
                    };
                    return;
                }

                IsOtpSent = true;
                StatusMessage = CloudRegistrationApiClient.ReadJsonString(body, "message")
                                ?? "Code sent. Enter the SMS code below.";
                return;
            }

            // Create mode ties the activation code to this device's identity for the store id. The
            // identity is loaded, or created, before the request is made.
            var identity = _devices.LoadOrCreate(StoreId.Trim());
            _deviceId = identity.DeviceId;

            var (otpOk, otpStatus, otpBody) = await _api.RequestActivationOtpAsync(
                    StoreId.Trim(),
                    _deviceId,
                    Phone.Trim())
                .ConfigureAwait(true);

            _challengeId = CloudRegistrationApiClient.ReadJsonString(otpBody, "challengeId") ?? string.Empty;
            // A response without a challengeId counts as a failure even when the request itself
            // succeeded.
            if (!otpOk || string.IsNullOrWhiteSpace(_challengeId))
            {
                // 404 and 409 both fall back to the "already exists" advice unless the server sent
                // its own text.
                StatusMessage = otpStatus switch
                {
                    429 => "Too many attempts. Wait a minute and try again.",
                    404 or 409 => CloudRegistrationApiClient.ReadJsonString(otpBody, "error", "message")
                                  ?? "This Salon ID already exists. Switch to Link account and use the phone on file.",
                    0 => "No internet or SMS unavailable. Check connection and try again.",
                    _ => CloudRegistrationApiClient.ReadJsonString(otpBody, "error", "message")
                         ?? "Could not start phone verification. Check the phone number.",
                };
                return;
            }

            IsOtpSent = true;
            StatusMessage = "Code sent. Enter the SMS code below.";
        }
        finally
        {
            IsBusy = false;
            // Runs after early returns as well, so the checklist matches the final IsOtpSent and
            // busy state.
            RefreshChecklist();
        }
    }

    [RelayCommand]
    private async Task CreateAccountAsync()
    {
        if (IsBusy)
        {
            return;
        }

        // A match hands the whole flow to the link path, even though the page is in create mode.
        if (StoreTesterAccounts.Matches(StoreId, Username, Phone, Passcode))
        {
            await LinkExistingAsync().ConfigureAwait(true);
            return;
        }

        // Only digits are compared. This step depends on a prior create-mode SendOtpAsync, because
        // that is what fills _challengeId.
        var passDigits = new string((Passcode ?? string.Empty).Where(char.IsDigit).ToArray());
        var confirmDigits = new string((ConfirmPasscode ?? string.Empty).Where(char.IsDigit).ToArray());
        if (passDigits != confirmDigits)
        {
            StatusMessage = "Passcodes do not match.";
            return;
        }

        if (string.IsNullOrWhiteSpace(_challengeId))
        {
            StatusMessage = "Send the SMS code first.";
            return;
        }

        if (string.IsNullOrWhiteSpace(OtpCode))
        {
            StatusMessage = "Enter the SMS code.";
            return;
        }
        IsBusy = true;
        StatusMessage = "Verifying phone…";

        try
        {
            var verifyJson = await _api
                .VerifyActivationOtpAsync(_challengeId, OtpCode.Trim())
                .ConfigureAwait(true);

            // A null response means no reply and is reported as offline. A response without a
            // token is reported as a bad or expired code.
            var token = CloudRegistrationApiClient.ReadJsonString(verifyJson, "verificationToken", "token");

            if (string.IsNullOrWhiteSpace(token))
            {
                StatusMessage = verifyJson == null
                    ? "No internet. Check your connection and try again."
                    : "Invalid or expired code. Request a new SMS code.";
                return;
            }

            StatusMessage = "Creating salon account…";

            var storeId = StoreId.Trim();
            var username = Username.Trim();
            // The trimmed passcode is sent to registration and login as typed. ApplyLocalAdminPin
            // strips it to digits later.
            var pass = Passcode.Trim();
            var phone = Phone.Trim();

            var (registerOk, registerStatus, registerBody) = await _api.RegisterStoreOwnerAsync(
                    storeId,
                    username,
                    phone,
                    pass,
                    SalonName,
                    token)
                .ConfigureAwait(true);

            // A 409 from registration does not stop the flow yet. It goes on to log in with the same
            // credentials, and stops there unless they open that existing account.
            if (!registerOk && registerStatus != 409)
            {
                // For other failures, the raw response body is shown as the message whenever it is
                // not blank.
                StatusMessage = registerStatus switch
                {
                    429 => "Too many attempts. Wait a minute and try again.",
                    0 => "No internet. Check your connection and try again.",
                    _ => string.IsNullOrWhiteSpace(registerBody)
                            ? "Could not create account. Try a different Salon ID."
                            : registerBody,
                };
                return;
            }

            var loginJson = await _api.LoginAsync(storeId, username, pass).ConfigureAwait(true);
            // Only for the 409 case does a blank login stop the flow. A newly registered account
            // continues even when login returns nothing.
            if (!registerOk && string.IsNullOrWhiteSpace(loginJson))
            {
                StatusMessage = "This Salon ID already exists. Switch to Link account and use the phone on file.";
                return;
            }

            // For a new account, if login returns no token, the phone verification token is used for
            // the session and device registration.
            var sessionToken = CloudRegistrationApiClient.ReadJsonString(loginJson, "token", "accessToken")
                               ?? token;

            // The device is registered and the token saved before settings change, so the new id
            // is saved even if device registration fails quietly.
            await TryRegisterDeviceAsync(storeId, sessionToken).ConfigureAwait(true);

            // Settings and options are updated in the same way as the link path, using the trimmed
            // id the user entered.
            _settings.UpdateSetting(s =>
            {
                if (!string.IsNullOrWhiteSpace(SalonName))
                {
                    s.SalonName = SalonName.Trim();
                }

                s.SalonId = storeId;
                s.SalonPhone = phone;
            });

            _posApiOptions.SalonId = storeId;
            _qrOptions.SalonId = storeId;

            try
            {
                // Any exception from the sync is swallowed, so account creation still completes.
                await _subscription.SyncAsync(storeId).ConfigureAwait(true);
            }
            catch
            {
                // Subscription status can sync later.
            }

            ApplyLocalAdminPin(pass);
            FinishRegistration($"Salon account ready. Salon ID: {storeId}.");
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void FinishRegistration(string status)
    {
        // Setup guide state and branding are applied only after the salon name and id have been
        // saved.
        _firstRun.BeginSetupGuide();
        App?.ApplySalonBranding();
        StatusMessage = status;
        _toast.Show(
            "Next: confirm your salon, staff, services, and this kiosk. " +
            "Same Salon ID connects Salon Management.");

        // First run goes straight to the setup guide. Otherwise the app returns to SalonInfo and
        // reloads it so the new id appears there.
        if (IsFirstRun)
        {
            App?.OpenSetupGuide();
        }
        else
        {
            App?.TransitionTo(AppState.SalonInfo, false);
            App?.SalonInfoPage.Load();
        }
    }

    private void ApplyLocalAdminPin(string passcode)
    {
        // Digits are kept and the result is cut to at most 6. "1234567" becomes "123456", while
        // "12" is too short and leaves the existing admin PIN unchanged.
        var pin = new string((passcode ?? string.Empty).Where(char.IsDigit).ToArray());
        if (pin.Length > 6)
        {
            pin = pin[..6];
        }

        if (pin.Length < 4)
        {
            return;
        }

        _settings.UpdateSetting(s => s.AdminPin = pin);
    }

    private async Task TryRegisterDeviceAsync(string storeId, string? authToken)
    {
        // The token goes to the session store first, whatever its value, before the checks below
        // can return early.
        _session.SaveAuthToken(authToken);

        // No device registration happens for stores matching IsTesterStore or when there is no
        // token. Any error during registration is swallowed.
        if (StoreTesterAccounts.IsTesterStore(storeId))
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(authToken))
        {
            return;
        }

        try
        {
            var identity = _devices.LoadOrCreate(storeId);
            await _api.RegisterDeviceAsync(authToken, identity).ConfigureAwait(true);
        }
        catch
        {
            // Device registration is best-effort.
        }
    }
}
