using System;
using System.Collections.Generic;

namespace Telvanex.Data.Entities
{
	/// <summary>
	/// A node in the stored result tree; its payload and children are fetched through the supplied
	/// delegate on first use.
	/// </summary>
	public class DBResult
	{
		/// <summary>
		/// We use a weak reference, because garbage collection should be able to free memory if necessary. We still don't try to load data unnecessary.
		/// </summary>
		private readonly WeakReference resultData;
		//We hold this stuff, so we can do a lazy load
		private readonly Func<int, Tuple<object, IEnumerable<DBResult>>> load;
		private readonly Func<int, IEnumerable<ResultSetting>> loadSettings;

		/// <summary>
		/// Settings are unavailable with this constructor: HasSettings stays false and LoadSettings
		/// would call a null delegate.
		/// </summary>
		public DBResult(int resultId, string dbTypeHint, Func<int, Tuple<object, IEnumerable<DBResult>>> load)
		{
			this.Id = resultId;
			this.TypeHint = dbTypeHint;
			this.load = load;
			resultData = new WeakReference(null);
			Created = DateTime.Now;
		}

		public DBResult(int resultId, string dbTypeHint, Func<int, Tuple<object, IEnumerable<DBResult>>> load, DateTime created)
		{
			this.Id = resultId;
			this.TypeHint = dbTypeHint;
			this.load = load;
			resultData = new WeakReference(null);
			this.Created = created;
		}

		public DBResult(int resultId, string dbTypeHint, Func<int, Tuple<object, IEnumerable<DBResult>>> load,
			bool hasSettings, Func<int, IEnumerable<ResultSetting>> loadSettings, DateTime created)
			: this(resultId, dbTypeHint, load, created)
		{
			this.HasSettings = hasSettings;
			this.loadSettings = loadSettings;
		}

		public string TypeHint { get; }
		public DateTime Created { get; }
		public int Id { get; }
		public bool HasSettings { get; }

		/// <summary>
		/// Loaded by 'Load()'
		/// Load again by calling ClearData()
		/// </summary>
		public IEnumerable<DBResult> Children { get; private set; }

		public IEnumerable<ResultSetting> Settings { get; private set; }

		/// <summary>
		/// Remove the loaded children (call Load() to build the children again!).
		/// CAUTION: Foreign datasets still hold references to the children. Use ClearDeep to also clear all children.
		/// </summary>
		public void ClearData()
		{
			this.resultData.Target = null;
			this.Children = null;
		}

		/// <summary>
		/// Clear all datasets. These children will be reloaded after calling GetResultData again
		/// </summary>
		public void ClearDeep()
		{
			// Children is null when they were never loaded or were already cleared; nothing to
			// recurse into then.
			if (Children != null)
				foreach (var item in Children)
				{
					item.ClearDeep();
				}
			ClearData();
		}

		/// <summary>
		/// Loads the data only when it's really needed
		/// </summary>
		public object GetResultData()
		{
			// The payload may have been collected since the last call, in which case it is fetched
			// again.
			if (resultData.Target == null)
				Load();
			// Read again from the weak reference, so in principle this can return null when a
			// collection happens right after loading.
			return resultData.Target;
		}

		public void Load()
		{
			if (resultData.Target != null)
				return;
			// Replaces Children with newly built nodes, so settings or data already loaded on the
			// previous child nodes are not carried over.
			var loaded = load(this.Id);
			this.resultData.Target = loaded.Item1;
			Children = loaded.Item2;
		}

		/// <summary>
		/// Load the whole tree
		/// </summary>
		public void LoadDeep()
		{
			Load();
			foreach (var item in Children)
			{
				item.LoadDeep();
			}
		}


		public void LoadSettings()
		{
			Settings = loadSettings(this.Id);
		}
	}
}
