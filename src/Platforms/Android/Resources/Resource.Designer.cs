#pragma warning disable 1591

namespace BraroVan {
	public partial class Resource : _Microsoft.Android.Resource.Designer.ResourceConstant {
		public Resource () { }
	}
}
#pragma warning restore 1591
