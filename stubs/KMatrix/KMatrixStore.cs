// Stand-in for the host's K-Matrix data model (the implementation behind IKMatrixData).
// One small in-memory store serves every entity interface of KMatrixModel.cs: each accessor,
// Data and Relations interface is answered by a DispatchProxy that works on the same objects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TorneTec.Hbc.Data;

namespace torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel
{
    /// <summary>The in-memory K-Matrix model the host hands to the importer.</summary>
    public class KMatrixStore : IKMatrixData
    {
        // Each kind and the kind it specialises; every kind is an Element.
        private static readonly Dictionary<string, string> BaseKind = new Dictionary<string, string>
        {
            { "AbstractNamedElement", "Element" }, { "AbstractFrame", "AbstractNamedElement" },
            { "Frame", "AbstractFrame" }, { "SubFrame", "AbstractFrame" },
            { "AbstractPort", "Element" }, { "InPort", "AbstractPort" }, { "OutPort", "AbstractPort" },
            { "Root", "AbstractNamedElement" }, { "Cluster", "AbstractNamedElement" }, { "Channel", "AbstractNamedElement" },
            { "ECU", "AbstractNamedElement" }, { "CommunicationController", "AbstractNamedElement" },
            { "Signal", "AbstractNamedElement" }, { "SignalGroup", "AbstractNamedElement" }, { "Coding", "AbstractNamedElement" },
            { "LPDU", "AbstractNamedElement" }, { "EndToEndProtectionSignalIPDU", "AbstractNamedElement" },
            { "EndToEndProtection", "AbstractNamedElement" }, { "EndToEndDescription", "AbstractNamedElement" },
        };

        // Children of these kinds belong to their frame, multiplexer or sub-frame: CloneRelations
        // copies them and Delete takes them along.
        private static readonly HashSet<string> OwnedKinds = new HashSet<string> { "FrameMultiplexer", "SubFrame", "SignalInstance" };

        private readonly List<Entity> m_Entities = new List<Entity>();
        private readonly Dictionary<string, List<Entity>> m_ById = new Dictionary<string, List<Entity>>();

        public IKMatrixEntities Entities { get; }

        public KMatrixStore()
        {
            Entities = Proxy.Create<IKMatrixEntities>(m => Accessor(m.Name.Substring(4), m.ReturnType));
        }

        public void Clear()
        {
            m_Entities.Clear();
            m_ById.Clear();
        }

        internal static bool IsKind(string kind, string wanted)
        {
            for (string k = kind; k != null; k = k == "Element" ? null : BaseKind.GetValueOrDefault(k, "Element"))
            {
                if (k == wanted)
                {
                    return true;
                }
            }
            return false;
        }

        private sealed class Entity : IObjectBase
        {
            public string Kind;
            public string Id;
            public Dictionary<string, object> Values = new Dictionary<string, object>();
            public List<Entity> Children = new List<Entity>();
            public List<Entity> Parents = new List<Entity>();
            public override string ToString() => Kind + " " + Id;
        }

        private Entity Add(string kind, string id)
        {
            Entity e = new Entity { Kind = kind, Id = id };
            m_Entities.Add(e);
            Index(e);
            return e;
        }

        private void Index(Entity e)
        {
            if (!m_ById.TryGetValue(e.Id, out List<Entity> list))
            {
                m_ById[e.Id] = list = new List<Entity>();
            }
            list.Add(e);
        }

        private void Unindex(Entity e)
        {
            if (m_ById.TryGetValue(e.Id, out List<Entity> list) && list.Remove(e) && list.Count == 0)
            {
                m_ById.Remove(e.Id);
            }
        }

        private Entity Find(string kind, string id) =>
            id != null && m_ById.TryGetValue(id, out List<Entity> list) ? list.FirstOrDefault(e => IsKind(e.Kind, kind)) : null;

        private static void Link(Entity parent, Entity child)
        {
            if (!parent.Children.Contains(child))
            {
                parent.Children.Add(child);
                child.Parents.Add(parent);
            }
        }

        private static void Unlink(Entity parent, Entity child)
        {
            parent.Children.Remove(child);
            child.Parents.Remove(parent);
        }

        private static object CopyValue(object value) =>
            value is ICollection && value.GetType().IsGenericType ? Activator.CreateInstance(value.GetType(), value) : value;

        private Entity Clone(Entity source, string kind, string id)
        {
            Entity e = Add(kind, id);
            foreach (KeyValuePair<string, object> v in source.Values)
            {
                e.Values[v.Key] = CopyValue(v.Value);
            }
            return e;
        }

        // Links target like source: parents and shared children are linked, owned children are copied
        // (keeping their ids until the caller renames them).
        private void CopyRelations(Entity source, Entity target)
        {
            foreach (Entity parent in source.Parents.ToList())
            {
                Link(parent, target);
            }
            foreach (Entity child in source.Children.ToList())
            {
                if (OwnedKinds.Contains(child.Kind))
                {
                    Entity copy = Clone(child, child.Kind, child.Id);
                    CopyRelations(child, copy);
                    Unlink(source, copy);
                    Link(target, copy);
                }
                else
                {
                    Link(target, child);
                }
            }
        }

        private void Delete(Entity e)
        {
            if (!m_Entities.Remove(e))
            {
                return;
            }
            Unindex(e);
            foreach (Entity parent in e.Parents.ToList())
            {
                Unlink(parent, e);
            }
            foreach (Entity child in e.Children.ToList())
            {
                Unlink(e, child);
                if (OwnedKinds.Contains(child.Kind))
                {
                    Delete(child);
                }
            }
        }

        private readonly Dictionary<string, object> m_Accessors = new Dictionary<string, object>();

        private object Accessor(string kind, Type type)
        {
            if (!m_Accessors.TryGetValue(kind, out object accessor))
            {
                Type[] args = type.GetInterfaces().Append(type).First(t => t.IsGenericType).GetGenericArguments();
                object data = Proxy.Create(args[0], m => Value(m.Name.Substring(4), m.ReturnType.GetGenericArguments()[0]));
                object relations = Proxy.Create(args[1], m => Relation(m.Name.Substring(4)));
                m_Accessors[kind] = accessor = Proxy.Create(type, (m, a) => Call(kind, data, relations, m.Name, a));
            }
            return accessor;
        }

        private object Call(string kind, object data, object relations, string method, object[] a)
        {
            switch (method)
            {
                case "get_Data": return data;
                case "get_Relations": return relations;
                case "get_TopNodes": return m_Entities.Where(e => IsKind(e.Kind, kind)).ToArray();
                case "Generate":
                    string id = a.Length > 0 ? (string)a[0] : Guid.NewGuid().ToString();
                    if (m_ById.ContainsKey(id))
                    {
                        throw new InvalidOperationException("An entity with the id '" + id + "' exists already.");
                    }
                    return Add(kind, id);
                case "ContainsEntity": return Find(kind, (string)a[0]) != null;
                case "GetEntity": return Find(kind, (string)a[0]);
                case "CanHandleEntity": return a[0] is Entity c && IsKind(c.Kind, kind);
                case "Delete": Delete((Entity)a[0]); return null;
                case "CloneEntity": return Clone((Entity)a[0], ((Entity)a[0]).Kind, (string)a[1]);
                case "CloneRelations": CopyRelations((Entity)a[0], (Entity)a[1]); return null;
                case "UpdateId":
                    Entity e = (Entity)a[0];
                    Unindex(e);
                    e.Id = (string)a[1];
                    Index(e);
                    return null;
            }
            throw new NotSupportedException(method);
        }

        private static object Value(string name, Type valueType) =>
            Activator.CreateInstance(typeof(ValueAccessor<>).MakeGenericType(valueType), name);

        // A value accessor serves every kind: values are kept per entity under the member's name.
        private sealed class ValueAccessor<T> : IDataAccessor<T>
        {
            private readonly string m_Name;

            public ValueAccessor(string name)
            {
                m_Name = name;
            }

            public T GetValue(IObjectBase entity)
            {
                Entity e = (Entity)entity;
                switch (m_Name)
                {
                    case "Id": return (T)(object)e.Id;
                    case "EntityTypeName": return (T)(object)e.Kind;
                }
                if (!e.Values.TryGetValue(m_Name, out object value) || value == null)
                {
                    return default(T);
                }
                if (value is T typed)
                {
                    return typed;
                }
                Type target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                return (T)(target.IsEnum ? Enum.ToObject(target, value) : Convert.ChangeType(value, target));
            }

            public void SetValue(IObjectBase entity, T value)
            {
                ((Entity)entity).Values[m_Name] = value;
            }
        }

        private object Relation(string name)
        {
            bool parentOf = name.StartsWith("IsParentOfKMatrix", StringComparison.Ordinal);
            return new RelationAccessor(name.Substring(parentOf ? 17 : 16), parentOf);
        }

        // IsParentOfKMatrixX lists self's X children, IsChildOfKMatrixX self's X parents; both are views of one link.
        private sealed class RelationAccessor : IKMatrixRelation
        {
            private readonly string m_Kind;
            private readonly bool m_ParentOf;

            public RelationAccessor(string kind, bool parentOf)
            {
                m_Kind = kind;
                m_ParentOf = parentOf;
            }

            public IEnumerable<IObjectBase> Children(IObjectBase self)
            {
                Entity e = (Entity)self;
                return (m_ParentOf ? e.Children : e.Parents).Where(x => IsKind(x.Kind, m_Kind)).ToArray();
            }

            public IObjectBase Add(IObjectBase other, IObjectBase self, object reserved = null)
            {
                if (m_ParentOf)
                {
                    Link((Entity)self, (Entity)other);
                }
                else
                {
                    Link((Entity)other, (Entity)self);
                }
                return other;
            }

            public void Remove(IObjectBase other, IObjectBase self)
            {
                if (m_ParentOf)
                {
                    Unlink((Entity)self, (Entity)other);
                }
                else
                {
                    Unlink((Entity)other, (Entity)self);
                }
            }
        }
    }

    /// <summary>Answers every call of an interface through one handler.</summary>
    public class Proxy : DispatchProxy
    {
        private Func<MethodInfo, object[], object> m_Handler;

        internal static T Create<T>(Func<MethodInfo, object> handler) => (T)Create(typeof(T), handler);

        internal static object Create(Type type, Func<MethodInfo, object> handler) => Create(type, (m, a) => handler(m));

        internal static object Create(Type type, Func<MethodInfo, object[], object> handler)
        {
            object proxy = DispatchProxy.Create(type, typeof(Proxy));
            ((Proxy)proxy).m_Handler = handler;
            return proxy;
        }

        protected override object Invoke(MethodInfo targetMethod, object[] args) => m_Handler(targetMethod, args);
    }
}
