// Stand-in for MonkeyCache.SQLite, which no registry serves here: a key/value cache with expiry,
// kept in a SQLite file through sqlite-net-pcl. Only the members CacheService calls. As in
// MonkeyCache, Barrel.Current lives in the local application data folder under ApplicationId,
// Get ignores expiry, and Add replaces an entry and restarts its expiry.
using Newtonsoft.Json;
using SQLite;

namespace MonkeyCache.SQLite
{
    public interface IBarrel
    {
        void Add<T>(string key, T data, TimeSpan expireIn);

        T Get<T>(string key);

        bool Exists(string key);

        bool IsExpired(string key);

        void Empty(params string[] key);

        void EmptyAll();
    }

    public class Barrel : IBarrel
    {
        private static Barrel _current;
        private static readonly JsonSerializerSettings JsonSettings = new() { ReferenceLoopHandling = ReferenceLoopHandling.Ignore };
        private readonly string _path;
        private SQLiteConnection _db;

        private Barrel(string path) => _path = path;

        public static string ApplicationId { get; set; }

        /// <summary>
        /// The clock expiry is measured on; the device's own clock.
        /// </summary>
        public static TimeProvider Clock { get; set; } = TimeProvider.System;

        public static IBarrel Current
        {
            get
            {
                // A null ApplicationId falls back to a folder named MonkeyCache here; MonkeyCache
                // itself throws when ApplicationId is not set.
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ApplicationId ?? "MonkeyCache");
                if (_current == null || _current._path != folder)
                    _current = new Barrel(folder);
                return _current;
            }
        }

        public static IBarrel Create(string cacheDirectory) => new Barrel(cacheDirectory);

        private SQLiteConnection Db
        {
            get
            {
                if (_db == null)
                {
                    Directory.CreateDirectory(_path);
                    _db = new SQLiteConnection(Path.Combine(_path, "Barrel.sqlite"), SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex);
                    _db.CreateTable<Banana>();
                }
                return _db;
            }
        }

        public void Add<T>(string key, T data, TimeSpan expireIn)
        {
            lock (this)
                Db.InsertOrReplace(new Banana { Id = key, Contents = JsonConvert.SerializeObject(data, JsonSettings), ExpirationDate = Clock.GetUtcNow().UtcDateTime.Add(expireIn) });
        }

        public T Get<T>(string key)
        {
            lock (this)
            {
                var entry = Db.Find<Banana>(key);
                return entry == null ? default : JsonConvert.DeserializeObject<T>(entry.Contents, JsonSettings);
            }
        }

        public bool Exists(string key)
        {
            lock (this) return Db.Find<Banana>(key) != null;
        }

        public bool IsExpired(string key)
        {
            lock (this)
            {
                var entry = Db.Find<Banana>(key);
                // A key with no entry counts as not expired in this stub, unlike MonkeyCache,
                // which reports a missing key as expired.
                return entry != null && entry.ExpirationDate < Clock.GetUtcNow().UtcDateTime;
            }
        }

        public void Empty(params string[] key)
        {
            lock (this)
                foreach (var k in key) Db.Delete<Banana>(k);
        }

        public void EmptyAll()
        {
            lock (this) Db.DeleteAll<Banana>();
        }

        private class Banana
        {
            [PrimaryKey]
            public string Id { get; set; }

            public string Contents { get; set; }

            public DateTime ExpirationDate { get; set; }
        }
    }
}
