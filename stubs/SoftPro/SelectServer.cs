// Stand-in for SoftPro Select's client library and server: only what DynamicBundleList calls.
// There is no sign-in: the "server" is the JSON file named by the environment variable
// SELECT_SERVER_DATA, holding the profiles, lookup tables, bundles and documents that it serves.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using SoftPro.ClientModel;
using SoftPro.Documents.Client;
using SoftPro.OrderTracking.Client.Lookups;
using SoftPro.Select.Client.Bundles;

namespace SoftPro.ClientModel
{
    public record Profile(string Path);
}

namespace SoftPro.Select.Client
{
    public class ChooseProfileEventArgs : EventArgs
    {
        public IEnumerable<Profile> AvailableProfiles { get; init; }
        public Profile SelectedProfile { get; set; }
    }

    public class SelectServer : IDisposable
    {
        readonly Uri uri;
        ServerData data;

        public SelectServer(Uri uri)
        {
            this.uri = uri;
        }

        public event EventHandler<ChooseProfileEventArgs> ChooseProfile;

        public bool TryAuthenticate(out string errorMessage)
        {
            try
            {
                data = JsonSerializer.Deserialize<ServerData>(File.ReadAllText(Environment.GetEnvironmentVariable("SELECT_SERVER_DATA") ?? ""));
            }
            catch (Exception ex)
            {
                errorMessage = $"Cannot reach {uri} (SELECT_SERVER_DATA names its data file): {ex.Message}";
                return false;
            }

            var e = new ChooseProfileEventArgs { AvailableProfiles = data.Profiles };
            ChooseProfile?.Invoke(this, e);
            errorMessage = e.SelectedProfile == null ? $"No profile of {uri} was selected" : null;
            return e.SelectedProfile != null;
        }

        public T GetService<T>() => (T)(object)data;

        public void Dispose() { }
    }

    class ServerData : IBundleManager, ILookups, IDocumentManager
    {
        public Profile[] Profiles { get; set; }
        public Dictionary<string, TableData> Tables { get; set; }
        public Bundle[] Bundles { get; set; }
        public Document[] Documents { get; set; }

        IEnumerable<IBundleInfo> IBundleManager.Bundles => Bundles;
        IEnumerable<Document> IDocumentManager.Documents => Documents;

        public IBundleManifest GetBundleManifest(IBundleInfo bundle) =>
            new BundleManifest(((Bundle)bundle).Items.Select(name => new BundleItem(name)));

        public LookupTable QueryTable(LookupQuerySpec spec) => new LookupTable(Tables[spec.Table]);
    }
}

namespace SoftPro.Select.Client.Bundles
{
    public interface IBundleManager
    {
        IEnumerable<IBundleInfo> Bundles { get; }
        IBundleManifest GetBundleManifest(IBundleInfo bundle);
    }

    public interface IBundleInfo { string Name { get; } }
    public interface IBundleManifest { IEnumerable<IBundleItem> Items { get; } }
    public interface IBundleItem { string Name { get; } }

    public record Bundle(string Name, string[] Items) : IBundleInfo;
    record BundleManifest(IEnumerable<IBundleItem> Items) : IBundleManifest;
    record BundleItem(string Name) : IBundleItem;
}

namespace SoftPro.OrderTracking.Client.Lookups
{
    public interface ILookups { LookupTable QueryTable(LookupQuerySpec spec); }
    public interface ILookupColumn { string Name { get; } }
    public interface ILookupRow { ILookupValue this[int index] { get; } }
    public interface ILookupValue { }

    public class LookupQuerySpec
    {
        public string Table { get; set; }
    }

    /// <summary>A table as the server's data file holds it: column names, then rows of cell texts.</summary>
    public record TableData(string[] Columns, string[][] Rows);

    public class LookupTable(TableData data)
    {
        public IEnumerable<ILookupColumn> Columns => data.Columns.Select(name => new LookupColumn(name));
        public IEnumerable<ILookupRow> Rows => data.Rows.Select(cells => new LookupRow(cells));
    }

    record LookupColumn(string Name) : ILookupColumn;

    record LookupRow(string[] Cells) : ILookupRow
    {
        public ILookupValue this[int index] => new LookupValue(Cells[index]);
    }

    class LookupValue(string text) : ILookupValue
    {
        public override string ToString() => text;
    }
}

namespace SoftPro.Documents.Client
{
    public interface IDocumentManager { IEnumerable<Document> Documents { get; } }

    public record Document(string Title, bool Enabled, DateTime LastModifiedOn);
}
