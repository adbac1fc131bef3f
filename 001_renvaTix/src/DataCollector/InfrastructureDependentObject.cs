using System;
using System.Collections.Generic;
using renvaTix.Enums;
using renvaTix.Infrastructure.Manifest;

namespace renvaTix.DataCollector
{
	public enum ObjectChange
	{
		Added,
		Changed,
		Deleted
	}

	public delegate void ObjectChangeHandler(Uri id, ObjectChange change);

	/// <summary>
	/// Base of the objects of the infrastructure: each is made by a factory from its Uri, may
	/// own children that it collects on request, and tells listeners of ObjectChanged when an
	/// object is added, changed or deleted.
	/// </summary>
	public class InfrastructureDependentObject
	{
		#region Member Variables

		private ObjectFactory m_factory;
		private Uri m_id;
		private Uri m_parentId;
		private List<object> m_ownedChildren = new List<object>();

		#endregion

		/// <summary>
		/// One event for every object, so a listener hears of all of them.
		/// </summary>
		public static event ObjectChangeHandler ObjectChanged;

		public InfrastructureDependentObject(ObjectFactory owningFactory, Uri uri)
		{
			m_factory = owningFactory;
			m_id = uri;
		}

		#region Properties

		public Uri Id
		{
			get { return m_id; }
		}

		public ObjectFactory Factory
		{
			get { return m_factory; }
		}

		public Uri ParentId
		{
			set { m_parentId = value; }
			get { return m_parentId; }
		}

		#endregion

		#region Children

		/// <summary>
		/// Adds the children of the type to the owned children; this base has none.
		/// </summary>
		protected virtual void CollectChildrenOfType(Type typeToCollect)
		{
		}

		protected virtual Uri GetIdForNewChildOfType(Type type, BaseProperty[] props)
		{
			throw new NotSupportedException(String.Format("{0} does not make children of type {1}.", GetType().Name, type.Name));
		}

		/// <summary>
		/// Reads the object's own state again; this base has none.
		/// </summary>
		public virtual void CollectProperties()
		{
		}

		/// <summary>
		/// Makes a new child from the properties, owns it and tells listeners it was added.
		/// </summary>
		protected object NewChildObjectOfType(Type type, BasePropertyCollector properties)
		{
			Uri id = GetIdForNewChildOfType(type, properties.ToArray());
			object child = Factory.GetObject(id);
			AddOwnedChild(child);
			BroadcastAdd(id);
			return child;
		}

		/// <summary>
		/// The caller has checked that the child is of the type.
		/// </summary>
		protected void AddOwnedChildOfType(Type type, object child)
		{
			AddOwnedChild(child);
		}

		protected void AddOwnedChild(object child)
		{
			m_ownedChildren.Add(child);
		}

		/// <summary>
		/// Collects the owned children of the type afresh and returns them.
		/// </summary>
		public ICollection<object> GetOwnedChildrenOfType(Type type)
		{
			m_ownedChildren.Clear();
			CollectChildrenOfType(type);
			return m_ownedChildren.FindAll(delegate(object child) { return type.IsInstanceOfType(child); });
		}

		/// <summary>
		/// Collects all the owned children again.
		/// </summary>
		public void Refresh()
		{
			GetOwnedChildrenOfType(typeof(object));
		}

		/// <summary>
		/// Refreshes the objects given and tells listeners of a change for the Uris given; nulls
		/// are passed over.
		/// </summary>
		protected void RefreshObjects(params object[] objects)
		{
			foreach (object o in objects)
			{
				if (o is InfrastructureDependentObject)
					((InfrastructureDependentObject)o).Refresh();
				else if (o is Uri)
					BroadcastChange((Uri)o);
			}
		}

		#endregion

		#region Broadcasts

		private static void Broadcast(Uri id, ObjectChange change)
		{
			ObjectChangeHandler handler = ObjectChanged;
			if (handler != null)
				handler(id, change);
		}

		public void BroadcastChange()
		{
			Broadcast(Id, ObjectChange.Changed);
		}

		public void BroadcastChange(Uri id)
		{
			Broadcast(id, ObjectChange.Changed);
		}

		public void BroadcastAdd(Uri id)
		{
			Broadcast(id, ObjectChange.Added);
		}

		public void BroadcastDelete()
		{
			Broadcast(Id, ObjectChange.Deleted);
		}

		#endregion

		protected OperationJournal GetJournal(string sOp)
		{
			return new OperationJournal(sOp);
		}

		public static string AgentTypeToString(AgentType agentType)
		{
			switch (agentType)
			{
				case AgentType.LegacyDataCollector:
					return "data collector";
				case AgentType.LegacyServerAgent:
					return "server agent";
				case AgentType.LegacySqlMon:
					return "SQL monitor";
				case AgentType.ReplAgent:
					return "replication agent";
				case AgentType.SqlCE:
					return "SQL CE agent";
				case AgentType.Embedded:
					return "embedded agent";
				default:
					return "agent";
			}
		}
	}
}
