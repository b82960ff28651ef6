/*
 * Shows the place title passed in the navigation query. Its three buttons open the phone's e-mail,
 * text-message or status-sharing composer, each prefilled with the same share text built from that
 * title.
 */
using System.Windows;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;
using CityLens.I18N;

namespace Nokia.CityLens.UI
{
    /// <summary>
    /// Shares the place named by the query (pid, placetitle) by e-mail, text message or social networks.
    /// </summary>
    public partial class SharePage : PhoneApplicationPage
    {
        public SharePage()
        {
            InitializeComponent();
            PageTitle.Text = StringResources.wpcl_SharePageTitle;
            emailButton.Content = StringResources.wpcl_SharePageEmail;
            smsButton.Content = StringResources.wpcl_SharePageSms;
            socialButton.Content = StringResources.wpcl_SharePageSocialNetwork;
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            string title;
            // Without a placetitle key the title is empty, and ShareText becomes the message
            // followed by one trailing space.
            PlaceTitle.Text = NavigationContext.QueryString.TryGetValue("placetitle", out title) ? title : string.Empty;
            base.OnNavigatedTo(e);
        }

        /// <summary>
        /// The text shared: the share message and the place's title.
        /// </summary>
        private string ShareText
        {
            // Reads the title from the on-screen text block, so it relies on OnNavigatedTo having
            // run first; for a title of Café the result is the message, a space, then Café.
            get { return StringResources.wphv_SharePageShareMessage + " " + PlaceTitle.Text; }
        }

        private void emailButton_Click(object sender, RoutedEventArgs e)
        {
            // Only the e-mail gets the bare title as its subject; the text message and the status
            // carry just the share text.
            new EmailComposeTask { Subject = PlaceTitle.Text, Body = this.ShareText }.Show();
        }

        private void smsButton_Click(object sender, RoutedEventArgs e)
        {
            new SmsComposeTask { Body = this.ShareText }.Show();
        }

        private void socialButton_Click(object sender, RoutedEventArgs e)
        {
            new ShareStatusTask { Status = this.ShareText }.Show();
        }
    }
}
