using Telerik.Maui.Controls.Compatibility.DataControls;

namespace TaldeNo.Views.Shared
{
    /// <summary>
    /// Behaviour of the page lists that show rows with their own buttons.
    /// </summary>
    public class G_RadListView_Behavior : Behavior<RadListView>
    {
    }
}
