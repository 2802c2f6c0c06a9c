/*
 * Stand-in of the Phinix chat client mod, not the mod itself: only the client members that
 * Compat/PhinixBridge looks up by reflection. It keeps the local user and a list of users as the
 * host sets them; there is no server.
 */
using System.Collections.Generic;
using System.Linq;

namespace PhinixClient
{
    public class ClientSettings
    {
        public string DisplayName;
    }

    public class ImmutableUser
    {
        public string Uuid { get; set; }
        public string DisplayName { get; set; }
        public bool LoggedIn { get; set; }
    }

    public class Client
    {
        public static Client Instance;

        public bool Connected { get; set; }
        public string Uuid { get; set; }
        public ClientSettings Settings { get; } = new ClientSettings();
        public List<ImmutableUser> users = new List<ImmutableUser>();

        public bool TryGetDisplayName(string uuid, out string displayName)
        {
            displayName = users.FirstOrDefault(u => u.Uuid == uuid)?.DisplayName;
            return displayName != null;
        }

        public ImmutableUser[] GetUsers(bool includeMe) => users.Where(u => includeMe || u.Uuid != Uuid).ToArray();
    }

    /// <summary>Starts the client when the mod loads; it stays offline until it is connected.</summary>
    public class PhinixMod : Verse.Mod
    {
        public PhinixMod(Verse.ModContentPack content) : base(content) { Client.Instance = new Client(); }
    }
}
