/*
 * Shows a backend-hosted flood-warning map in a web view, with a tappable banner whose text and
 * link come from the same backend. The constructor points the web view at the map and starts
 * GetMessage without awaiting it, so the banner text arrives after the page is built. GetMessage
 * keeps the fetched MobileAppInfo in a field that Message_Tapped later reads for the link. Refresh
 * reloads the map, both when the app resumes and after a connection retry.
 */
using System;
using System.ComponentModel;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xamarin.Forms;

namespace AlvaNex
{
    [DesignTimeVisible(false)]
    public partial class MainPage : ContentPage
    {
        MobileAppInfo mobileAppInfo = new MobileAppInfo();

        // The backend's base address; the map and the banner are fetched from it.
        public static string BackendUrl = "https://app-backend.example";

        public MainPage()
        {
            InitializeComponent();
            webView.Source = BackendUrl + "/flood-warnings/map?IsMobileApp=true";
            GetMessage();

            // no navigation bar
            NavigationPage.SetHasNavigationBar(this, false);

        }

        public void Refresh()
        {
            UrlWebViewSource uwvSrc = webView.Source as UrlWebViewSource;

            // Assigning the same URL again forces a reload, which happens only while the source is
            // a flood-warnings page.
            if (uwvSrc.Url.Contains("flood-warnings"))
                webView.Source = uwvSrc.Url;
        }

        void webOnEndNavigating(object sender, WebNavigatedEventArgs e)
        {
            loadingBanner.IsVisible = false;
            webView.IsVisible = true;
            message.IsVisible = true;
        }

        public async Task GetMessage()
        {
            string url = BackendUrl + "/values/GetMobileAppBanner";

            bool connectionOK = false;

            try
            {
                using (HttpClient client = new HttpClient())
                {
                    // A request that takes longer than 20 seconds fails and lands in the catch
                    // below.
                    client.Timeout = new TimeSpan(0,0,20);

                    HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url);

                    HttpResponseMessage response = await client.SendAsync(request);
                    response.EnsureSuccessStatusCode();

                    string strContent = await response.Content.ReadAsStringAsync();
                    mobileAppInfo = JsonConvert.DeserializeObject<MobileAppInfo>(strContent);

                    message.Text = mobileAppInfo.MessageText;
                }
                connectionOK = true;
            }
            catch (System.Exception)
            {

            }

            // A network failure, a non-success status or a JSON parsing error leaves this false.
            // Retry repeats the whole fetch and then reloads the map, while Cancel keeps the
            // previous banner.
            if (!connectionOK)
            {
                if (await DisplayAlert("No Connection?", "No connection could be established with the server. Check your internet connection and retry?", "Retry", "Cancel"))
                {
                    await GetMessage();
                    Refresh();
                }

                return ;
            }
        }

        void Message_Tapped(object sender, System.EventArgs e)
        {
            try
            {
                // A null or malformed MessageUrl makes the Uri constructor throw, and the empty
                // catch turns the tap into a no-op.
                Device.OpenUri(new Uri(mobileAppInfo.MessageUrl));
            }
            catch (Exception)
            {
            }
        }
    }

    public class MobileAppInfo
    {
        public string MessageText { get; set; }
        public string MessageUrl { get; set; }
    }
}
