/*
 * Runs as the background agent that refreshes secondary search tiles. OnInvoke reads the distance
 * unit setting, starts one request per tile whose navigation URI carries "Search=", and counts the
 * requests started; each result arrives in customPOIFetcher_UpdateTile, which redraws the tile on
 * the UI thread and lowers the count. CleanUp is reached when the count hits zero, when nothing
 * was started, or from a one-shot timer, and the completed flag, guarded by TileCounterLock, lets
 * only its first call dispose the timer and report completion.
 */
using System;
using System.Diagnostics;
using System.Windows;
using Microsoft.Phone.Scheduler;
using System.IO.IsolatedStorage;
using Microsoft.Phone.Shell;
using System.Linq;
using System.Collections.ObjectModel;
using System.Threading;

namespace CityLensLiveTilesAgent
{
    /// <summary>
    /// The agent updates every pinned search tile, then calls NotifyComplete once the last
    /// response's tile update has run or after 25 s, whichever comes first.
    /// </summary>
    public class ScheduledAgent : ScheduledTaskAgent
    {
        private const double TIME_ALLOWED_FOR_ALL_RESPONSES = 25;
        /// <summary>
        /// Static, so the exception handler subscription and the lock object are set up once per
        /// process even if the agent is constructed again.
        /// </summary>
        private static volatile bool _classInitialized;

        private int TilesYetToUpdate = 0;
        private Timer tmr;
        private bool completed;

        private static object TileCounterLock = null;

        /// <remarks>
        /// ScheduledAgent constructor, initializes the UnhandledException handler
        /// </remarks>
        public ScheduledAgent()
        {
            if (!_classInitialized)
            {
                _classInitialized = true;
                // Subscribe to the managed exception handler
                TilesYetToUpdate = 0;
                TileCounterLock = new object();
                Deployment.Current.Dispatcher.BeginInvoke(delegate
                {
                    Application.Current.UnhandledException += ScheduledAgent_UnhandledException;
                });
            }
        }


        /// Code to execute on Unhandled Exceptions
        private void ScheduledAgent_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            if (Debugger.IsAttached)
            {
                // An unhandled exception has occurred; break into the debugger
                Debugger.Break();
            }
        }


        protected override void OnInvoke(ScheduledTask task)
        {
            // The first entry of ShellTile.ActiveTiles is the application's primary tile, so a
            // count of 1 means no secondary tiles and the loop below starts at index 1.
            int activeTileCount = ShellTile.ActiveTiles.Count();
            // The counter, timer and completed flag are instance state reset on each invocation.
            TilesYetToUpdate = 0;
            tmr = null;
            completed = false;

            if (activeTileCount > 1)
            {
                tmr = new Timer(tmr_Tick);
                // A zero period makes the timer fire only once, TIME_ALLOWED_FOR_ALL_RESPONSES
                // seconds from now.
                tmr.Change(TimeSpan.FromSeconds(TIME_ALLOWED_FOR_ALL_RESPONSES), TimeSpan.FromMilliseconds(0));
                CustomPOIFetcher customPOIFetcher = new CustomPOIFetcher();
                customPOIFetcher.UpdateTile += new CustomPOIFetcher.TileUpdateHandler(customPOIFetcher_UpdateTile);
                string distanceUnitStr = AppSettings.GetSetting("Distance_units");
                DistanceUnit distanceUnit = DistanceUnit.Meters;
                // A missing or "metric" setting selects metres; any other value selects feet,
                // which DistanceText shows as yards and miles.
                if (string.IsNullOrEmpty(distanceUnitStr) || distanceUnitStr.Equals("metric"))
                    distanceUnit = DistanceUnit.Meters;
                else
                    distanceUnit = DistanceUnit.Feet;
                customPOIFetcher.DistanceUnit = distanceUnit;
                // The lock is held for the whole loop, so a response that arrives early waits to
                // decrement and cannot bring the count to zero before every request has been
                // counted.
                lock (TileCounterLock)
                {
                    for (int k = 1; k < activeTileCount; k++)
                    {
                        ShellTile sTile = ShellTile.ActiveTiles.ElementAt(k);
                        string tileNavUri = sTile.NavigationUri.ToString();
                        if (tileNavUri.Contains("Search="))
                        {
                            // The text after the first '=' up to the next '=' is used, unescaped as
                            // the app escaped it. A search containing '=' is cut off there.
                            string searchStr = Uri.UnescapeDataString(tileNavUri.Split('=')[1]);
                            // A tile is counted only when GetPOIsFromServer returns true; each
                            // UpdateTile callback takes one off this count.
                            if (customPOIFetcher.GetPOIsFromServer(sTile, searchStr))
                                TilesYetToUpdate++;
                        }
                    }
                    // With nothing counted the count can never reach zero through a decrement, so
                    // the agent completes here; C# locks are re-entrant, so CleanUp can take
                    // TileCounterLock again on this thread.
                    if (TilesYetToUpdate == 0)
                    {
                        CleanUp();
                    }
                }
            }
            else
            {
                CleanUp();
            }

        }

        private void tmr_Tick(object status)
        {
            CleanUp();
        }

        private void CleanUp()
        {
            // This can be reached both from the timer and from the last callback; only the first
            // completes the agent.
            lock (TileCounterLock)
            {
                if (completed)
                    return;
                completed = true;
            }
            if(tmr!=null)
                tmr.Dispose();
            // NotifyComplete is posted to the dispatcher, behind any tile updates already posted
            // there.
            Deployment.Current.Dispatcher.BeginInvoke(() => NotifyComplete());
        }

        void customPOIFetcher_UpdateTile(ShellTile sTile, Collection<POIItem> list, string searchStr)
        {
            if (list != null)
            {
                if (list.Count > 0)
                {
                    //Order the list by distance so that the most closest POIs appear first
                    Collection<POIItem> listSortedByDistance = new Collection<POIItem>();
                    // Only the three nearest items go to the back template, e.g. distances 900,
                    // 120, 450, 3000 give 120, 450, 900; the front still gets the full count.
                    foreach (var item in list.OrderBy(x => x.Distance))
                    {
                        listSortedByDistance.Add(item);
                        if (listSortedByDistance.Count == 3)
                        {
                            break;
                        }
                    }

                    // The templates are built inside the dispatcher call so that creating and
                    // rendering them runs on the UI thread.
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        BackTileTemplate btt = new BackTileTemplate(searchStr, listSortedByDistance);
                        FrontTileTemplate ftt = new FrontTileTemplate(list.Count);

                        StandardTileData newData = new StandardTileData
                        {
                            BackgroundImage = ftt.BitmapImageUrl(searchStr),
                            BackBackgroundImage = btt.BitmapImageUrl(searchStr)
                        };

                        sTile.Update(newData);
                        
                    });
                }
                else
                {
                    // An empty result sets only the front image and leaves the back image as it
                    // was.
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        FrontTileTemplate ftt = new FrontTileTemplate(list.Count);

                        StandardTileData newData = new StandardTileData
                        {
                            BackgroundImage = ftt.BitmapImageUrl(searchStr)
                        };

                        sTile.Update(newData);
                        
                    });
                }

            }

            // A null list changes no tile but still counts off its tile, so it cannot hold the
            // agent until the timer fires.
            lock (TileCounterLock)
            {
                TilesYetToUpdate--;
                if (TilesYetToUpdate == 0)
                {
                    CleanUp();
                }
            }

        }

    }
}
