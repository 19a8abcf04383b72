/*
 * Binds a license to this machine and stores it DPAPI-encrypted in the current user's registry
 * hive. TryLoadLicense decrypts and checks the stored record on each start, then rewrites it with
 * a fresh LastRunUtc. ActivateAsync writes a new record when the server reports activation. Both
 * server calls go through PostAsync, which turns HTTP errors or an ok:false reply into exceptions.
 * The hardware ID serves both as the license binding and as DPAPI entropy.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using TagPrintingSoftware;

namespace TagPrintingSoftware
{
    /// <summary>
    /// Stored as JSON by Save; a load fails if HardwareId differs from this machine's or ExpiryDate
    /// is before today.
    /// </summary>
    public sealed class LocalLicense
    {
        public string HardwareId { get; set; } = "";
        public string ActivationCode { get; set; } = "";
        public string CustomerName { get; set; } = "";
        public DateTime ExpiryDate { get; set; }
        public DateTime ActivatedUtc { get; set; }
        public DateTime LastRunUtc { get; set; }
    }

    /// <summary>
    /// Code and Expiry are filled only when the status matches the value ActivateAsync compares
    /// against.
    /// </summary>
    public sealed class RequestStatus
    {
        public string Status { get; set; } = "";
        public string Code { get; set; } = "";
        public DateTime Expiry { get; set; }
        public string CustomerName { get; set; } = "";
        public string Note { get; set; } = "";
    }
}

namespace Licensing
{
    public static class LicenseService
    {
        static readonly string Url = Environment.GetEnvironmentVariable("LICENSE_API_URL") ?? "https://license-api.example/functions/v1/license";
        const string Key = "YOUR_SUPABASE_PUBLISHABLE_KEY";
        const string StoreKey = @"Software\Bluefin Labs\Tag Studio";

        static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(25) };

        /// <summary>
        /// Computed once, when the class is first used.
        /// </summary>
        public static string HardwareId { get; } = CreateHardwareId();

        static string CreateHardwareId()
        {
            string machineGuid;
            using (var cryptography = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
            {
                // Falls back to the machine name if the registry key or value is missing.
                machineGuid = cryptography?.GetValue("MachineGuid")?.ToString()
                ?? Environment.MachineName;
            }
            // Includes the core count, so a change in processor count gives a new ID and makes the
            // stored license unreadable.
            var raw = $"MachineGuid={machineGuid}|Cores={Environment.ProcessorCount}";
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
            // Keeps the first 20 hex characters of the hash as four dash-separated groups of five,
            // for example ABCDE-12345-FGHIJ-67890.
            return string.Join('-', Convert.ToHexString(hash)[..20].Chunk(5).Select(c => new string(c)));
        }

        public static bool TryLoadLicense(out LocalLicense? license)
        {
            license = null;
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(StoreKey);
                if (key?.GetValue("A") is not byte[] encrypted) return false;
                // The hardware ID is also the entropy, so data from another machine or user fails
                // to decrypt and the catch returns false.
                var raw = ProtectedData.Unprotect(encrypted, Encoding.UTF8.GetBytes(HardwareId), DataProtectionScope.CurrentUser);
                license = JsonSerializer.Deserialize<LocalLicense>(raw);
                // Compares dates only, so a license expiring today still loads.
                if (license == null || license.HardwareId != HardwareId || license.ExpiryDate.Date < DateTime.Today) return false;
                if (license.LastRunUtc > DateTime.UtcNow.AddHours(12)) return false; // stops simple clock rollback abuse
                license.LastRunUtc = DateTime.UtcNow;
                // Persists the new LastRunUtc; a failure here is also caught and returns false.
                Save(license);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Overwrites the single binary value A, creating the key if needed.
        /// </summary>
        static void Save(LocalLicense license)
        {
            var raw = JsonSerializer.SerializeToUtf8Bytes(license);
            var encrypted = ProtectedData.Protect(raw, Encoding.UTF8.GetBytes(HardwareId), DataProtectionScope.CurrentUser);
            using var key = Registry.CurrentUser.CreateSubKey(StoreKey);
            key.SetValue("A", encrypted, RegistryValueKind.Binary);
        }

        /// <summary>
        /// Passes the mobile number in the reason field and returns the server's request number.
        /// </summary>
        public static async Task<string> RenewAsync(string customerName, string mobile, string requestType, string currentExpiry)
        {
            var json = await PostAsync(new { action = "request", customerName, hardwareId = HardwareId, reason = mobile, requestType, currentExpiry });
            return json.GetProperty("requestNo").GetString();
        }

        /// <summary>
        /// Only the status compared below saves a license, after which TryLoadLicense succeeds on
        /// the next start.
        /// </summary>
        public static async Task<RequestStatus> ActivateAsync(string requestNo)
        {
            var json = await PostAsync(new { action = "check", requestNo, hardwareId = HardwareId });
            var status = json.GetProperty("status").GetString() ?? "";
            var result = new RequestStatus
            {
                Status = status,
                Note = json.TryGetProperty("note", out var note) ? note.GetString() ?? "" : "",
                CustomerName = json.TryGetProperty("customerName", out var customerName) ? customerName.GetString() ?? "" : ""
            };
            if (status == "مفعل")
            {
                result.Code = json.GetProperty("code").GetString() ?? "";
                // Parse uses the current culture; a missing or malformed expiryDate throws before
                // anything is saved.
                result.Expiry = DateTime.Parse(json.GetProperty("expiryDate").GetString()!);
                Save(new LocalLicense
                {
                    HardwareId = HardwareId,
                    ActivationCode = result.Code,
                    CustomerName = result.CustomerName,
                    ExpiryDate = result.Expiry,
                    ActivatedUtc = DateTime.UtcNow,
                    LastRunUtc = DateTime.UtcNow
                });
            }
            return result;
        }

        static async Task<JsonElement> PostAsync(object body)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, Url);
            request.Headers.Add("apikey", Key);
            request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            using var res = await Http.SendAsync(request);
            var raw = await res.Content.ReadAsStringAsync();
            // Clone lets the element outlive the parsed document; a non-JSON body throws here even
            // on error codes.
            var json = JsonDocument.Parse(raw).RootElement.Clone();
            // An ok property that is present and false fails even with a success status; if ok is
            // absent only the HTTP status decides.
            if (!res.IsSuccessStatusCode || (json.TryGetProperty("ok", out var ok) && !ok.GetBoolean()))
                throw new InvalidOperationException(json.TryGetProperty("message", out var msg) ? msg.GetString() : "Request failed.");
            return json;
        }
    }
}
