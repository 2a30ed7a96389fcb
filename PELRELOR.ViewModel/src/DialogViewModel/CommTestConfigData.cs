using CommunityToolkit.Mvvm.ComponentModel;
using Lantevel.IO;
using System.IO;
using System.Text.Json;

namespace PELRELOR.ViewModel.DialogViewModel
{
    public partial class CommTestConfigData : ObservableObject
    {
        [ObservableProperty]
        private bool _isDomainSelected;

        public async Task SaveToJsonAsync(string fullPath)
        {
            var options = new JsonSerializerOptions { WriteIndented = true };
            // Serializing the instance writes its public generated properties, so loading reads
            // back the same names.
            var json = JsonSerializer.Serialize(this, options);

            await fullPath.WriteTextAsync(json);
        }

        public static CommTestConfigData LoadFromJson(string fullPath)
        {
            if (!File.Exists(fullPath))
                return new CommTestConfigData();

            var json = File.ReadAllText(fullPath);
            // A file holding the JSON literal null gives a null result despite the operator.
            // Invalid JSON throws.
            return JsonSerializer.Deserialize<CommTestConfigData>(json)!;
        }

        [ObservableProperty]
        private string _fileName = string.Empty;

        [ObservableProperty]
        private string _serverIp = "127.0.0.1";

        [ObservableProperty]
        private ushort _serverPort = 8080;

        [ObservableProperty]
        private string _domain = "localhost";

        [ObservableProperty]
        private ushort _clientCount = 1;

        [ObservableProperty]
        private ushort _delayForProcessms = 1000;

        [ObservableProperty]
        private int _repeatCount = 1;
    }
}
