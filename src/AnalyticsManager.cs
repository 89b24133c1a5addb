/*
 * Wraps Unity Gaming Services analytics in a scene singleton. Awake claims the static Instance,
 * then asynchronously initializes Unity Services, starts data collection and records the launch
 * event. Until that succeeds, the shared _collectionStarted flag makes every Track method silently
 * drop its event. Initialization and recording failures are logged as warnings and never thrown to
 * callers.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using Unity.Services.Analytics;
using Unity.Services.Core;

public class AnalyticsManager : MonoBehaviour
{
    public static AnalyticsManager Instance { get; private set; }

    // Event constants (names must match the Analytics dashboard exactly)
    private const string EventGameLaunched      = "Game_launched";
    private const string EventCaseStarted        = "Case_started";
    private const string EventCaseCompleted      = "Case_completed";
    private const string EventFeedbackSubmitted  = "Feedback_submitted";

    // Parameter key constants
    private const string ParamCaseName       = "caseName";
    private const string ParamDepartmentName = "departmentName";

    /// <summary>
    /// Set only after StartDataCollection returns, so events tracked while initialization is still
    /// pending are dropped, not queued.
    /// </summary>
    private bool _collectionStarted = false;
    /// <summary>
    /// Limits Game_launched to one record per instance; it stays false if recording fails, so a
    /// later TrackGameLaunched call can retry.
    /// </summary>
    private bool _gameLaunchedTracked = false;

    /// <summary>
    /// Because of async void, Awake returns to Unity at the await, before initialization finishes;
    /// exceptions are caught inside InitializeAnalyticsAsync.
    /// </summary>
    private async void Awake()
    {
        if (Instance != null && Instance != this)
        {
            // A duplicate destroys its whole GameObject and skips initialization, so only the
            // first instance initializes services.
            Destroy(gameObject);
            return;
        }
        Instance = this;

        await InitializeAnalyticsAsync();
    }

    private void OnDestroy()
    {
        // Only the owning instance clears the static reference; a destroyed duplicate must not
        // null the live one.
        if (Instance == this)
            Instance = null;
    }

    private async Task InitializeAnalyticsAsync()
    {
        try
        {
            await UnityServices.InitializeAsync();
            AnalyticsService.Instance.StartDataCollection();
            _collectionStarted = true;
            TrackGameLaunched();
        }
        catch (Exception e)
        {
            Debug.LogWarning("[AnalyticsManager] Failed to initialize analytics: " + e.Message);
            _collectionStarted = false;
        }
    }

    public void TrackGameLaunched()
    {
        if (_gameLaunchedTracked) return;
        if (!TryRecord(EventGameLaunched)) return;
        _gameLaunchedTracked = true;
    }

    public void TrackCaseStarted(string caseName, string departmentName)
    {
        TryRecordWithCaseParams(EventCaseStarted, caseName, departmentName);
    }

    public void TrackCaseCompleted(string caseName, string departmentName)
    {
        TryRecordWithCaseParams(EventCaseCompleted, caseName, departmentName);
    }

    public void TrackFeedbackSubmitted(string caseName, string departmentName)
    {
        TryRecordWithCaseParams(EventFeedbackSubmitted, caseName, departmentName);
    }

    /// <summary>
    /// Records an event with no custom parameters. Returns true if the call was issued successfully.
    /// </summary>
    private bool TryRecord(string eventName)
    {
        if (!_collectionStarted) return false;
        try
        {
            AnalyticsService.Instance.RecordEvent(eventName);
            return true;
        }
        catch (Exception e)
        {
            Debug.LogWarning("[AnalyticsManager] Failed to record '" + eventName + "': " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// Records an event with the standard caseName and departmentName parameters.
    /// </summary>
    private void TryRecordWithCaseParams(string eventName, string caseName, string departmentName)
    {
        if (!_collectionStarted) return;
        try
        {
            var ev = new CustomEvent(eventName);
            // Null names are sent as empty strings, so both parameters are always present on the
            // event.
            ev.Add(ParamCaseName, caseName ?? string.Empty);
            ev.Add(ParamDepartmentName, departmentName ?? string.Empty);
            AnalyticsService.Instance.RecordEvent(ev);
        }
        catch (Exception e)
        {
            Debug.LogWarning("[AnalyticsManager] Failed to record '" + eventName + "': " + e.Message);
        }
    }
}
