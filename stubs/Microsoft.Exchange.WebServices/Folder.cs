// Stand-in for the EWS Managed API's folders, item search and user configurations: a user
// configuration is a JSON file named after it in the mailbox folder of the Office 365 stand-in.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using Newtonsoft.Json;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum WellKnownFolderName
    {
        Root
    }

    public enum ItemTraversal
    {
        Shallow,
        Associated
    }

    public enum UserConfigurationProperties
    {
        All
    }

    public class FolderId
    {
        /// <summary>
        /// The well-known folder name is dropped here, unlike the EWS FolderId, which keeps it;
        /// every id in this stub stands for the mailbox's own folder.
        /// </summary>
        public FolderId(WellKnownFolderName folderName, string mailbox)
        {
            Mailbox = mailbox;
        }

        public string Mailbox { get; }
    }

    public class PropertyDefinition
    {
    }

    public static class ItemSchema
    {
        public static readonly PropertyDefinition ItemClass = new PropertyDefinition();
    }

    public abstract class SearchFilter
    {
        public class IsEqualTo : SearchFilter
        {
            public IsEqualTo(PropertyDefinition propertyDefinition, object value)
            {
                Value = value;
            }

            public object Value { get; }
        }
    }

    public class ItemView
    {
        public ItemView(int pageSize)
        {
        }

        public ItemTraversal Traversal { get; set; }
    }

    public class Item
    {
    }

    public class FindItemsResults<T>
    {
        public Collection<T> Items { get; } = new Collection<T>();
    }

    public class Folder
    {
        private readonly string path;

        private Folder(string path)
        {
            this.path = path;
        }

        public static Folder Bind(ExchangeService service, FolderId id)
        {
            return new Folder(service.MailboxFolder(id.Mailbox));
        }

        /// <summary>Finds the user configurations whose item class ("IPM.Configuration." + name) the filter names.</summary>
        public FindItemsResults<Item> FindItems(SearchFilter searchFilter, ItemView view)
        {
            // The view's page size and traversal are ignored, and at most one Item with no
            // properties comes back, found only by whether the configuration's JSON file exists;
            // EWS returns the matching items themselves.
            var results = new FindItemsResults<Item>();
            var itemClass = (string)((SearchFilter.IsEqualTo)searchFilter).Value;
            if (File.Exists(UserConfiguration.FileName(path, itemClass.Replace("IPM.Configuration.", string.Empty))))
            {
                results.Items.Add(new Item());
            }
            return results;
        }
    }

    public class UserConfigurationDictionary : Dictionary<string, object>
    {
    }

    public class UserConfiguration
    {
        private readonly ExchangeService service;
        private string fileName;

        public UserConfiguration(ExchangeService service)
        {
            this.service = service;
        }

        public UserConfigurationDictionary Dictionary { get; private set; } = new UserConfigurationDictionary();

        internal static string FileName(string mailboxFolder, string name) => Path.Combine(mailboxFolder, name + ".json");

        public static UserConfiguration Bind(ExchangeService service, string name, FolderId parentFolderId, UserConfigurationProperties properties)
        {
            var fileName = FileName(service.MailboxFolder(parentFolderId.Mailbox), name);
            if (!File.Exists(fileName))
            {
                throw new ServiceResponseException("The specified object was not found in the store.");
            }
            return new UserConfiguration(service)
            {
                fileName = fileName,
                Dictionary = JsonConvert.DeserializeObject<UserConfigurationDictionary>(File.ReadAllText(fileName))
            };
        }

        public void Save(string name, FolderId parentFolderId)
        {
            fileName = FileName(service.MailboxFolder(parentFolderId.Mailbox), name);
            Update();
        }

        public void Update()
        {
            File.WriteAllText(fileName, JsonConvert.SerializeObject(Dictionary, Formatting.Indented));
        }
    }
}
