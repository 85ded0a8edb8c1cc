using System.Collections.Generic;
using Xunit;

namespace FenmeLia.Tests
{
    public class ClientStoreTests
    {
        [Fact]
        public void SavesReloadsAndFindsTargetsAcrossSeparators()
        {
            TestEnv.UseNewSettingsFolder();
            ClientStore store = new ClientStore();
            Assert.Equal(6, store.Config.AccessPassword.Length);
            store.AddOrUpdateClient(new SavedClient { Name = "Loja", AddressOrId = "123 456 789", Password = "abc", Group = "Clientes" });
            store.Config.TechnicianName = "Ana";
            store.SaveConfig();

            ClientStore reloaded = new ClientStore();
            Assert.Equal("Ana", reloaded.Config.TechnicianName);
            Assert.Equal(store.Config.AccessPassword, reloaded.Config.AccessPassword);
            SavedClient found = reloaded.FindByTarget("123-456-789");
            Assert.NotNull(found);
            Assert.Equal("Loja", found.Name);
            Assert.Single(reloaded.GetSnapshot("clientes"));
            Assert.Empty(reloaded.GetSnapshot("outro"));
        }

        [Fact]
        public void ImportMergeKeepsExistingEntriesUnlessOverwriting()
        {
            TestEnv.UseNewSettingsFolder();
            ClientStore store = new ClientStore();
            store.AddOrUpdateClient(new SavedClient { Name = "Local", AddressOrId = "111111111", Password = "local" });

            ClientStore other = new ClientStore();
            other.AddOrUpdateClient(new SavedClient { Name = "Nuvem", AddressOrId = "111 111 111", Password = "nuvem" });
            other.AddOrUpdateClient(new SavedClient { Name = "Novo", AddressOrId = "10.0.0.5", Password = "x" });
            string json = other.ExportClientsJson();

            Assert.Equal(1, store.ImportMergeClientsJson(json, false));
            Assert.Equal("local", store.FindByTarget("111111111").Password);
            Assert.Equal(2, store.Clients.Count);
            Assert.Equal(1, store.ImportMergeClientsJson(json, true));
            Assert.Equal("nuvem", store.FindByTarget("111111111").Password);
        }
    }
}
