/*
 * Shell host whose layout comes from its XAML, loaded by InitializeComponent.
 */
namespace TaldeNo;

public partial class AppShell : Shell
{
	public AppShell()
	{
		InitializeComponent();
	}
}
