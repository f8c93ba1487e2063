// Stand-in for the host program's SDK: entity attributes, dynamic entities and the entity data service (an in-memory store).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Thermo.Magellan.EntityDataFramework
{
    [Flags]
    public enum GridVisibility
    {
        None = 0,
        Hidden = 1,
        Detail = 2,
        TreeTable = 4,
        ConnectedGridViews = 8
    }

    #region Attributes

    [AttributeUsage(AttributeTargets.Class)]
    public class EntityExportAttribute : Attribute
    {
        public EntityExportAttribute(string guid)
        {
            Guid = guid;
        }

        public string Guid { get; }
        public string TableName { get; set; }
        public string DisplayName { get; set; }
        public GridVisibility Visibility { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class PredefinedEntityPropertyAttribute : Attribute
    {
        public PredefinedEntityPropertyAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class EntityPropertyAttribute : Attribute
    {
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string DataPurpose { get; set; }
    }

    /// <summary>Marks a key property; the key is the values of all such properties in position order.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class EntityIdAttribute : Attribute
    {
        public EntityIdAttribute(int position)
        {
            Position = position;
        }

        public int Position { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class GridDisplayOptionsAttribute : Attribute
    {
        public int VisiblePosition { get; set; }
        public string DataFormat { get; set; }
        public GridVisibility Visibility { get; set; }
    }

    #endregion

    /// <summary>Values of properties an entity type does not declare, by property name.</summary>
    public class AdditionalValueCollection : Dictionary<string, object>
    {
        /// <summary>The value, or null when there is none.</summary>
        public object GetValue(string name) => TryGetValue(name, out var value) ? value : null;
    }

    /// <summary>Base of all entities: declared properties plus additional (dynamic) values.</summary>
    public abstract class DynamicEntity
    {
        public AdditionalValueCollection AdditionalValues { get; } = new AdditionalValueCollection();

        /// <summary>The key values ([EntityId] properties in position order).</summary>
        public object[] GetIDs() => EntityMetadata.Get(GetType()).GetIds(this);

        /// <summary>Reads a declared property or else an additional value.</summary>
        public bool TryGetValue(string name, out object value)
        {
            var property = GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            if (property != null && property.GetIndexParameters().Length == 0)
            {
                value = property.GetValue(this);
                return true;
            }
            return AdditionalValues.TryGetValue(name, out value);
        }
    }

    internal sealed class EntityMetadata
    {
        private static readonly Dictionary<Type, EntityMetadata> Cache = new Dictionary<Type, EntityMetadata>();
        private readonly PropertyInfo[] _idProperties;

        private EntityMetadata(Type type)
        {
            Type = type;
            _idProperties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Select(p => (Property: p, Id: p.GetCustomAttribute<EntityIdAttribute>(true)))
                .Where(x => x.Id != null)
                .OrderBy(x => x.Id.Position)
                .Select(x => x.Property)
                .ToArray();
        }

        public Type Type { get; }
        public int IdCount => _idProperties.Length;

        public static EntityMetadata Get(Type type)
        {
            lock (Cache)
            {
                if (!Cache.TryGetValue(type, out var metadata))
                {
                    metadata = new EntityMetadata(type);
                    Cache.Add(type, metadata);
                }
                return metadata;
            }
        }

        public object[] GetIds(object item) => _idProperties.Select(p => p.GetValue(item)).ToArray();

        /// <summary>The last key value as a number (the counter that NextId continues).</summary>
        public long GetLastId(object item) =>
            IdCount == 0 ? 0 : Convert.ToInt64(_idProperties[IdCount - 1].GetValue(item), CultureInfo.InvariantCulture);

        public string KeyOf(object item)
        {
            if (IdCount == 0) throw new NotSupportedException($"{Type.Name} has no [EntityId] property.");
            return MakeKey(GetIds(item));
        }

        /// <summary>Key text that equals for equal values of different integer types (5 and 5L).</summary>
        public static string MakeKey(IEnumerable<object> ids) =>
            string.Join("\u001f", ids.Select(x => Convert.ToString(x, CultureInfo.InvariantCulture)));
    }

    /// <summary>A property of entity type <typeparamref name="T"/>, declared or additional, by name.</summary>
    public class EntityPropertyAccessor<T, TValue> where T : DynamicEntity
    {
        private readonly PropertyInfo _property;

        internal EntityPropertyAccessor(string name)
        {
            Name = name;
            _property = typeof(T).GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            if (_property != null && (!_property.CanWrite || !_property.PropertyType.IsAssignableFrom(typeof(TValue))))
                _property = null;
        }

        public string Name { get; }
        /// <summary>False when the values go to the entities' AdditionalValues.</summary>
        public bool IsDeclared => _property != null;

        public void SetValue(T item, TValue value)
        {
            if (_property != null) _property.SetValue(item, value);
            else item.AdditionalValues[Name] = value;
        }

        public TValue GetValue(T item)
        {
            if (_property != null) return (TValue)_property.GetValue(item);
            return item.AdditionalValues.TryGetValue(Name, out var value) ? (TValue)value : default(TValue);
        }
    }

    /// <summary>One connection from an item of T1 to an item of T2, with optional connection IDs and property values.</summary>
    public class EntityConnectionItem<T1, T2>
    {
        public EntityConnectionItem(object[] entityIdsT1, object[] entityIdsT2, object[] connectionIds, object[] propertyValues)
        {
            EntityIdsT1 = entityIdsT1;
            EntityIdsT2 = entityIdsT2;
            ConnectionIds = connectionIds ?? new object[0];
            PropertyValues = propertyValues ?? new object[0];
        }

        public object[] EntityIdsT1 { get; }
        public object[] EntityIdsT2 { get; }
        public object[] ConnectionIds { get; }
        public object[] PropertyValues { get; }
    }

    /// <summary>The connections of one item of T1 to items of T2.</summary>
    public class EntityConnectionItemList<T1, T2> where T1 : DynamicEntity where T2 : DynamicEntity
    {
        public EntityConnectionItemList(object[] entityIdsT1, int capacity)
        {
            EntityIdsT1 = entityIdsT1;
            ConnectedItems = new List<EntityConnectionItem<T1, T2>>(capacity);
        }

        public EntityConnectionItemList(T1 item, int capacity) : this(item.GetIDs(), capacity)
        {
        }

        public object[] EntityIdsT1 { get; }
        public List<EntityConnectionItem<T1, T2>> ConnectedItems { get; }

        public void AddConnection(T2 item, object[] connectionIds, object[] propertyValues) =>
            ConnectedItems.Add(new EntityConnectionItem<T1, T2>(EntityIdsT1, item.GetIDs(), connectionIds, propertyValues));

        public void AddConnection(object[] entityIdsT2, object[] propertyValues) =>
            ConnectedItems.Add(new EntityConnectionItem<T1, T2>(EntityIdsT1, entityIdsT2, null, propertyValues));
    }

    public interface IEntityItemReader
    {
        /// <summary>All stored items of type T, in insertion order.</summary>
        IEnumerable<T> ReadAll<T>() where T : DynamicEntity;

        /// <summary>Every stored item of T1 (insertion order) with the distinct stored items of T2 connected to it.</summary>
        IEnumerable<Tuple<T1, IList<T2>>> ReadAllFlat<T1, T2>() where T1 : DynamicEntity where T2 : DynamicEntity;

        /// <summary>All connections between T1 and T2 items, seen from T1.</summary>
        IEnumerable<EntityConnectionItem<T1, T2>> ReadConnections<T1, T2>() where T1 : DynamicEntity where T2 : DynamicEntity;
    }

    /// <summary>
    /// The host's entity store. Items are identified by their [EntityId] values. Connections are
    /// undirected, and one whose items are not both stored is left out. Updates and removals of
    /// keys that are not stored are skipped.
    /// </summary>
    public interface IEntityDataService
    {
        IEntityItemReader CreateEntityItemReader();

        /// <summary>A new ID for T: a counter per type, seeded on first use with the highest stored last-key value.</summary>
        int NextId<T>() where T : DynamicEntity;

        /// <summary>Stores the items; a key that is already stored throws InvalidOperationException.</summary>
        void InsertItems<T>(IEnumerable<T> items) where T : DynamicEntity;

        /// <summary>Removes the items (by key) and their connections.</summary>
        void RemoveItems<T>(IEnumerable<T> items) where T : DynamicEntity;

        void ConnectItems<T1, T2>(IEnumerable<Tuple<T1, T2>> connections) where T1 : DynamicEntity where T2 : DynamicEntity;
        void ConnectItems<T1, T2>(IEnumerable<EntityConnectionItemList<T1, T2>> connections) where T1 : DynamicEntity where T2 : DynamicEntity;

        EntityPropertyAccessor<T, TValue> GetProperty<T, TValue>(Expression<Func<T, TValue>> property) where T : DynamicEntity;

        /// <summary>A declared property of that name, or else an additional value of that name.</summary>
        EntityPropertyAccessor<T, TValue> GetProperty<T, TValue>(string name) where T : DynamicEntity;

        /// <summary>Sets the property of the items with key (workflowId, id), or (id) for a type with a one-part key.</summary>
        void UpdateItems<T, TValue>(EntityPropertyAccessor<T, TValue> property, int workflowId, IDictionary<int, TValue> valuesById) where T : DynamicEntity;

        /// <summary>Sets the property of the items with a one-part key.</summary>
        void UpdateItems<T, TKey, TValue>(EntityPropertyAccessor<T, TValue> property, IDictionary<TKey, TValue> valuesById) where T : DynamicEntity;
    }

    /// <summary>In-memory <see cref="IEntityDataService"/>; thread-safe.</summary>
    public class EntityDataStore : IEntityDataService, IEntityItemReader
    {
        private sealed class Connection
        {
            public Type Type1, Type2;
            public string Key1, Key2;
            public object[] Ids1, Ids2, ConnectionIds, Values;
        }

        private readonly object _lock = new object();
        private readonly Dictionary<Type, List<DynamicEntity>> _items = new Dictionary<Type, List<DynamicEntity>>();
        private readonly Dictionary<Type, Dictionary<string, DynamicEntity>> _byKey = new Dictionary<Type, Dictionary<string, DynamicEntity>>();
        private readonly Dictionary<Type, long> _lastIds = new Dictionary<Type, long>();
        private readonly List<Connection> _connections = new List<Connection>();
        private readonly HashSet<string> _connectionSignatures = new HashSet<string>();

        public IEntityItemReader CreateEntityItemReader() => this;

        public int NextId<T>() where T : DynamicEntity
        {
            lock (_lock)
            {
                if (!_lastIds.TryGetValue(typeof(T), out var last))
                {
                    var metadata = EntityMetadata.Get(typeof(T));
                    last = Items(typeof(T)).Select(metadata.GetLastId).DefaultIfEmpty(0).Max();
                }
                _lastIds[typeof(T)] = ++last;
                return checked((int)last);
            }
        }

        public void InsertItems<T>(IEnumerable<T> items) where T : DynamicEntity
        {
            lock (_lock)
            {
                foreach (var item in items)
                {
                    var type = item.GetType();
                    var key = EntityMetadata.Get(type).KeyOf(item);
                    var index = Index(type);
                    if (index.ContainsKey(key))
                        throw new InvalidOperationException($"{type.Name} with key ({key.Replace('\u001f', ',')}) is already stored.");
                    index.Add(key, item);
                    Items(type).Add(item);
                }
            }
        }

        public void RemoveItems<T>(IEnumerable<T> items) where T : DynamicEntity
        {
            var list = items.ToList();
            lock (_lock)
            {
                foreach (var group in list.GroupBy(x => x.GetType()))
                {
                    var metadata = EntityMetadata.Get(group.Key);
                    var index = Index(group.Key);
                    var keys = new HashSet<string>(group.Select(metadata.KeyOf).Where(index.ContainsKey));
                    if (keys.Count == 0) continue;
                    Items(group.Key).RemoveAll(x => keys.Contains(metadata.KeyOf(x)));
                    foreach (var key in keys) index.Remove(key);
                    _connections.RemoveAll(c => c.Type1 == group.Key && keys.Contains(c.Key1) || c.Type2 == group.Key && keys.Contains(c.Key2));
                }
                _connectionSignatures.Clear();
                _connectionSignatures.UnionWith(_connections.Select(Signature));
            }
        }

        public void ConnectItems<T1, T2>(IEnumerable<Tuple<T1, T2>> connections) where T1 : DynamicEntity where T2 : DynamicEntity
        {
            var list = connections.ToList();
            lock (_lock)
            {
                foreach (var connection in list)
                {
                    Connect(connection.Item1.GetType(), connection.Item1.GetIDs(), connection.Item2.GetType(), connection.Item2.GetIDs(), null, null);
                }
            }
        }

        public void ConnectItems<T1, T2>(IEnumerable<EntityConnectionItemList<T1, T2>> connections) where T1 : DynamicEntity where T2 : DynamicEntity
        {
            var list = connections.ToList();
            lock (_lock)
            {
                foreach (var item in list.SelectMany(x => x.ConnectedItems))
                {
                    Connect(typeof(T1), item.EntityIdsT1, typeof(T2), item.EntityIdsT2, item.ConnectionIds, item.PropertyValues);
                }
            }
        }

        public EntityPropertyAccessor<T, TValue> GetProperty<T, TValue>(Expression<Func<T, TValue>> property) where T : DynamicEntity
        {
            var body = property.Body is UnaryExpression unary ? unary.Operand : property.Body;
            if (!(body is MemberExpression member)) throw new ArgumentException("Expected a property access, e.g. x => x.Name.");
            return new EntityPropertyAccessor<T, TValue>(member.Member.Name);
        }

        public EntityPropertyAccessor<T, TValue> GetProperty<T, TValue>(string name) where T : DynamicEntity =>
            new EntityPropertyAccessor<T, TValue>(name);

        public void UpdateItems<T, TValue>(EntityPropertyAccessor<T, TValue> property, int workflowId, IDictionary<int, TValue> valuesById) where T : DynamicEntity
        {
            var twoPartKey = EntityMetadata.Get(typeof(T)).IdCount == 2;
            Update(property, valuesById.Select(x => (Ids: twoPartKey ? new object[] { workflowId, x.Key } : new object[] { x.Key }, x.Value)));
        }

        public void UpdateItems<T, TKey, TValue>(EntityPropertyAccessor<T, TValue> property, IDictionary<TKey, TValue> valuesById) where T : DynamicEntity =>
            Update(property, valuesById.Select(x => (Ids: new object[] { x.Key }, x.Value)));

        public IEnumerable<T> ReadAll<T>() where T : DynamicEntity
        {
            lock (_lock)
            {
                return Items(typeof(T)).Cast<T>().ToList();
            }
        }

        public IEnumerable<Tuple<T1, IList<T2>>> ReadAllFlat<T1, T2>() where T1 : DynamicEntity where T2 : DynamicEntity
        {
            lock (_lock)
            {
                var index2 = Index(typeof(T2));
                var connected = ConnectionsBetween(typeof(T1), typeof(T2))
                    .ToLookup(x => x.Key1, x => x.Key2);
                return Items(typeof(T1)).Cast<T1>()
                    .Select(item => Tuple.Create(item, (IList<T2>)connected[EntityMetadata.Get(typeof(T1)).KeyOf(item)]
                        .Distinct()
                        .Where(index2.ContainsKey)
                        .Select(key => (T2)index2[key])
                        .ToList()))
                    .ToList();
            }
        }

        public IEnumerable<EntityConnectionItem<T1, T2>> ReadConnections<T1, T2>() where T1 : DynamicEntity where T2 : DynamicEntity
        {
            lock (_lock)
            {
                return ConnectionsBetween(typeof(T1), typeof(T2))
                    .Select(x => new EntityConnectionItem<T1, T2>(x.Ids1, x.Ids2, x.Connection.ConnectionIds, x.Connection.Values))
                    .ToList();
            }
        }

        private void Update<T, TValue>(EntityPropertyAccessor<T, TValue> property, IEnumerable<(object[] Ids, TValue Value)> values) where T : DynamicEntity
        {
            lock (_lock)
            {
                var index = Index(typeof(T));
                foreach (var (ids, value) in values)
                {
                    if (index.TryGetValue(EntityMetadata.MakeKey(ids), out var item))
                        property.SetValue((T)item, value);
                }
            }
        }

        private void Connect(Type type1, object[] ids1, Type type2, object[] ids2, object[] connectionIds, object[] values)
        {
            var connection = new Connection
            {
                Type1 = type1, Key1 = EntityMetadata.MakeKey(ids1), Ids1 = ids1,
                Type2 = type2, Key2 = EntityMetadata.MakeKey(ids2), Ids2 = ids2,
                ConnectionIds = connectionIds ?? new object[0], Values = values ?? new object[0]
            };
            if (!Index(type1).ContainsKey(connection.Key1) || !Index(type2).ContainsKey(connection.Key2)) return;
            if (_connectionSignatures.Add(Signature(connection))) _connections.Add(connection);
        }

        /// <summary>Connections between the two types, oriented from <paramref name="type1"/>.</summary>
        private IEnumerable<(string Key1, string Key2, object[] Ids1, object[] Ids2, Connection Connection)> ConnectionsBetween(Type type1, Type type2)
        {
            foreach (var c in _connections)
            {
                if (c.Type1 == type1 && c.Type2 == type2) yield return (c.Key1, c.Key2, c.Ids1, c.Ids2, c);
                else if (c.Type2 == type1 && c.Type1 == type2) yield return (c.Key2, c.Key1, c.Ids2, c.Ids1, c);
            }
        }

        private static string Signature(Connection c) =>
            string.Join("\u001e", c.Type1.FullName, c.Key1, c.Type2.FullName, c.Key2,
                EntityMetadata.MakeKey(c.ConnectionIds), EntityMetadata.MakeKey(c.Values));

        private List<DynamicEntity> Items(Type type)
        {
            if (!_items.TryGetValue(type, out var list))
            {
                list = new List<DynamicEntity>();
                _items.Add(type, list);
            }
            return list;
        }

        private Dictionary<string, DynamicEntity> Index(Type type)
        {
            if (!_byKey.TryGetValue(type, out var index))
            {
                index = new Dictionary<string, DynamicEntity>();
                _byKey.Add(type, index);
            }
            return index;
        }
    }
}
