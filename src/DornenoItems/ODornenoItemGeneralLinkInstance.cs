using Dorneno.DornenoDoc;
using Dorneno.DornenoItem;
using Dorneno.DornenoApp;
using static Dorneno.DornenoApp.WorkFlow;

namespace Dorneno.DornenoItems
{
	/// <summary>
	/// ODornenoItemGeneralLinkInstance is a retail class of type <see cref="DornenoItemGeneralLinkInstance"/>
	/// </summary>
	public class ODornenoItemGeneralLinkInstance : ODornenoItemWFLinkInstance, IDornenoItemGeneralLinkInstance
	{
		#region "Constructor/Initialise"

		/// <summary>
		/// Constructor
		/// </summary>
		public ODornenoItemGeneralLinkInstance() : base()
		{ 
		}
        
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="sItemKey">Key of item</param>
		public ODornenoItemGeneralLinkInstance(string sItemKey): this(sItemKey, null) 
		{ 
		}

		/// <summary>
		/// Constructor including app
		/// </summary>
		/// <param name="sItemKey">Item key</param>
		/// <param name="app">The app</param>
		public ODornenoItemGeneralLinkInstance(string sItemKey, App app) : base(sItemKey, app)
		{
		}

		#endregion

		#region overrides

		public override LinkType LinkInstanceType 
		{
			get
			{
				try
				{
					// NUM1 holds the type key stored on this instance. Any failure while reading
					// or mapping it gives the out-of-range value -1 rather than an exception.
					int nInstanceTypeKey = DornenoGlobal.ConvertNullToInt32(this.ItemDataRow["NUM1"]);
					return Application.WorkFlow.GetLinkType(nInstanceTypeKey);
				}
				catch
				{
					return LinkType.Unknown;
				}
			}
		}

		#endregion
	}
}
