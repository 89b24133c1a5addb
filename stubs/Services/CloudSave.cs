// Stand-in for Unity Cloud Save player data (Unity.Services.CloudSave): key/values kept per
// signed-in player in cloudsave/<playerId>.json in the stand-ins' data folder; a call while signed
// out fails.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Unity.Services.Authentication;
using Unity.Services.CloudSave.Models;
using Unity.Services.Core;

namespace Unity.Services.CloudSave
{
    public sealed class CloudSaveService
    {
        public static CloudSaveService Instance { get; } = new CloudSaveService();

        public CloudSaveDataService Data { get; } = new CloudSaveDataService();
    }

    public sealed class CloudSaveDataService
    {
        public PlayerDataService Player { get; } = new PlayerDataService();
    }

    public sealed class PlayerDataService
    {
        public async Task SaveAsync(IDictionary<string, object> data)
        {
            await Task.Yield();
            string path = PlayerFile();
            Dictionary<string, string> saved = Read(path);
            // Keys are stored exactly as given, with no key format or size check, unlike Cloud
            // Save, which rejects invalid keys.
            foreach (KeyValuePair<string, object> pair in data) saved[pair.Key] = JsonSerializer.Serialize(pair.Value);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonSerializer.Serialize(saved, new JsonSerializerOptions { WriteIndented = true }));
        }

        /// <summary>The saved items among the keys; keys never saved are left out.</summary>
        public async Task<Dictionary<string, Item>> LoadAsync(ISet<string> keys)
        {
            await Task.Yield();
            Dictionary<string, string> saved = Read(PlayerFile());
            var items = new Dictionary<string, Item>();
            foreach (string key in keys)
            {
                if (saved.TryGetValue(key, out string json)) items[key] = new Item(new ItemValue(json));
            }
            return items;
        }

        private static string PlayerFile()
        {
            if (!AuthenticationService.Instance.IsSignedIn)
            {
                throw new RequestFailedException(AuthenticationErrorCodes.ClientInvalidUserState, "Cloud Save needs a signed-in player.");
            }
            return Path.Combine(UnityStandIn.StandInDriver.DataFolder, "cloudsave", AuthenticationService.Instance.PlayerId + ".json");
        }

        private static Dictionary<string, string> Read(string path) =>
            File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) : new Dictionary<string, string>();
    }
}

namespace Unity.Services.CloudSave.Models
{
    public sealed class Item
    {
        internal Item(ItemValue value)
        {
            Value = value;
        }

        public ItemValue Value { get; }
    }

    public sealed class ItemValue
    {
        private readonly string _json;

        internal ItemValue(string json)
        {
            _json = json;
        }

        public T GetAs<T>() => JsonSerializer.Deserialize<T>(_json);
    }
}
