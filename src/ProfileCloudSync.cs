using System.Collections.Generic;
using System.Threading.Tasks;
using Unity.Services.CloudSave;
using Unity.Services.CloudSave.Models;
using UnityEngine;

/// <summary>
/// Reads and writes the player's cloud data through Unity Cloud Save: profile (name, role),
/// department progress (a JSON snapshot) and player feedback under a shared 1-based index.
/// </summary>
public class ProfileCloudSync : MonoBehaviour
{
    private const string PlayerNameKey = "PlayerName";
    private const string PlayerRoleKey = "PlayerRole";
    private const string DepartmentProgressKey = "DepartmentProgress";
    private const string FeedbackCountKey = "FeedbackCount";
    private const string FeedbackKeyPrefix = "Feedback_";

    /// <summary>hasProfile is true when a non-blank player name is saved.</summary>
    public async Task<(bool hasProfile, string playerName, string playerRole)> TryGetPlayerProfile()
    {
        Dictionary<string, Item> items = await LoadAsync(PlayerNameKey, PlayerRoleKey);
        string playerName = GetString(items, PlayerNameKey);
        string playerRole = GetString(items, PlayerRoleKey);
        return (!string.IsNullOrWhiteSpace(playerName), playerName, playerRole);
    }

    public Task SavePlayerName(string playerName)
    {
        return SaveAsync(new Dictionary<string, object> { { PlayerNameKey, playerName } });
    }

    public Task SavePlayerRole(string playerRole)
    {
        return SaveAsync(new Dictionary<string, object> { { PlayerRoleKey, playerRole } });
    }

    /// <summary>An empty snapshot when nothing is saved.</summary>
    public async Task<DepartmentProgressCloudData> LoadDepartmentProgress()
    {
        Dictionary<string, Item> items = await LoadAsync(DepartmentProgressKey);
        string json = GetString(items, DepartmentProgressKey);
        DepartmentProgressCloudData data = string.IsNullOrEmpty(json) ? null : JsonUtility.FromJson<DepartmentProgressCloudData>(json);
        return data ?? new DepartmentProgressCloudData();
    }

    public Task SaveDepartmentProgress(DepartmentProgressCloudData data)
    {
        return SaveAsync(new Dictionary<string, object> { { DepartmentProgressKey, JsonUtility.ToJson(data) } });
    }

    /// <summary>The saved feedback count; 0 when none.</summary>
    public async Task<int> GetFeedbackCount()
    {
        Dictionary<string, Item> items = await LoadAsync(FeedbackCountKey);
        return items.TryGetValue(FeedbackCountKey, out Item item) ? item.Value.GetAs<int>() : 0;
    }

    /// <summary>Keeps the text under its 1-based index and saves that index as the count.</summary>
    public Task SaveFeedback(int index, string text)
    {
        return SaveAsync(new Dictionary<string, object>
        {
            { FeedbackKeyPrefix + index, text },
            { FeedbackCountKey, index }
        });
    }

    private static Task SaveAsync(Dictionary<string, object> data)
    {
        return CloudSaveService.Instance.Data.Player.SaveAsync(data);
    }

    private static Task<Dictionary<string, Item>> LoadAsync(params string[] keys)
    {
        return CloudSaveService.Instance.Data.Player.LoadAsync(new HashSet<string>(keys));
    }

    private static string GetString(Dictionary<string, Item> items, string key)
    {
        return items.TryGetValue(key, out Item item) ? item.Value.GetAs<string>() : string.Empty;
    }
}
