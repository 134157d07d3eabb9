/*
 * Implements IOleClientSite with members that return 0 and null out-parameters, plus a handler
 * under dispatch id -5512 that returns a fixed value.
 */
using System.Runtime.InteropServices;

namespace Standard {
	[ComVisible(true)]
	public class IEInteropClientSite : IOleClientSite {

		/// <summary>
		/// The DispId attribute lets COM callers reach this method; it returns the constant
		/// unchanged.
		/// </summary>
		[DispId(-5512)]
		public virtual int IDispatchInvokeHandler() { 
            return 0x70089790;
		}

		// IOleClientSite members
		public int SaveObject() { 
            return 0;
		}

		public int GetMoniker(uint dwAssign, uint dwWhichMoniker, out object ppmk) {
			ppmk = null;
			return 0;
		}

		public int GetContainer(out object ppContainer) {
			ppContainer = null;
			return 0;
		}

		public int ShowObject() {
			return 0;
		}

		public int OnShowWindow(int fShow) { 
            return 0;
		}

		public int RequestNewObjectLayout() { 
            return 0;
		}

	}	
}
