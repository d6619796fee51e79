using Dorneno.DornenoDoc;
using Dorneno.DornenoItem;
using Dorneno.DornenoApp;
using static Dorneno.DornenoApp.WorkFlow;

namespace Dorneno.DornenoItems
{
	/// <summary>
	/// ODornenoItemStartLinkInstance is a retail class of type Dorneno.DornenoItem.DornenoItemStartLinkInstance
	/// </summary>
	public class ODornenoItemStartLinkInstance : ODornenoItemWFLinkInstance, IDornenoItemStartLinkInstance
	{
		#region "Constructor/Initialise"

		/// <summary>
		/// Constructor
		/// </summary>
		public ODornenoItemStartLinkInstance() : base()
		{ 
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="sItemKey">Key of item</param>
		public ODornenoItemStartLinkInstance(string sItemKey): this(sItemKey, null) 
		{ 
		}

		/// <summary>
		/// Constructor including app
		/// </summary>
		/// <param name="sItemKey">Item key</param>
		/// <param name="app">The app</param>
		public ODornenoItemStartLinkInstance(string sItemKey, App app) : base(sItemKey, app)
		{
		}
		public override LinkType LinkInstanceType
		{
			get { return LinkType.Start; }
		}

		#endregion
		public override void Commit()
		{
			// Macros are switched off for the start step, so starting a workflow does not run math
			// macros or update the case through them.
			this.DisableMathMacros = true;
			this.SkipMainItemMacroUpdate = true;


			if (this.MainItem != null)
			{
				// A case that is processed, or whose PROCESSED field was never set, is reset to
				// "N" and saved before this step's commit, so the restarted workflow treats the
				// case as open.
				if (this.MainItem.IsProcessed || this.MainItem.ItemDataRow.IsNull("PROCESSED"))
				{
					this.MainItem.ItemDataRow["PROCESSED"] = "N";
					this.MainItem.Commit();
				}
			}
			base.Commit();
		}
	}
}
