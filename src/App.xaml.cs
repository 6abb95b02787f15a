/*
 * Starts the app with MainPage as its root page and reloads that page's map whenever the app
 * resumes.
 */
using Xamarin.Forms;

namespace AlvaNex
{
	public partial class App : Application
	{
		public App()
		{
			InitializeComponent();

			MainPage = new MainPage();
		}

		protected override void OnStart()
		{
		}

		protected override void OnSleep()
		{
		}

		protected override void OnResume()
		{
			((MainPage)MainPage).Refresh();
		}
	}
}
