/*
 * Supplies the onboarding tour pages that the user has not yet viewed. The constructor fills a
 * static page list, so it is shared by all instances, with three localized pages, but only when
 * the hasTour configuration value parses as true. GetTourPages removes the pages stored as viewed,
 * matching them by Id, and sorts the rest by Order. MarkAsViewed stores a page so that later
 * GetTourPages calls leave it out.
 */
using TorneTor.Resources;
using TorneTor.Persistence.Tenant;
using TorneTor.Persistence.Tour;
using System;
using System.Collections.Generic;
using System.Linq;
using Ninject;
namespace TorneTor.Resource
{
    public class TourResource
    {
        private readonly TourPagePersistence tourPagePersistence;

        private static readonly string TOUR_PAGE_1_ID = "tour_page_1";
        private static readonly string TOUR_PAGE_1_IMAGE = "tour_1";
        private static readonly string TOUR_PAGE_2_ID = "tour_page_2";
        private static readonly string TOUR_PAGE_2_IMAGE = "tour_2";
        private static readonly string TOUR_PAGE_3_ID = "tour_page_3";
        private static readonly string TOUR_PAGE_3_IMAGE = "tour_3";

        private static readonly List<TourPage> pages = new List<TourPage>();


        /// <summary>
        /// Pages match on Id alone, so stored pages compare equal to freshly built ones whatever
        /// their other fields hold.
        /// </summary>
        private class TourComparer : EqualityComparer<TourPage>
        {
            public override bool Equals(TourPage first, TourPage second)
            {
                return first.Id == second.Id;
            }

            public override int GetHashCode(TourPage obj)
            {
                return obj.Id.GetHashCode();
            }
        }

        [Inject]
        public TourResource(TourPagePersistence tourPagePersistence)
        {
            this.tourPagePersistence = tourPagePersistence;
            PopulateTourPages();
        }

        public List<TourPage> GetTourPages()
        {
            // Except also drops duplicate Ids. For example, with "tour_page_1" stored as viewed,
            // the result is pages 2 and 3 with Order 1 and 2.
            return pages.Except(tourPagePersistence.LoadAll(), new TourComparer()).OrderBy(tourPage => tourPage.Order).ToList();
        }

        public void MarkAsViewed(TourPage tourPage)
        {
            tourPagePersistence.StoreTourPage(tourPage);
        }

        /// <summary>
        /// The order of the Add calls does not matter, because GetTourPages sorts by Order.
        /// </summary>
        private void PopulateTourPages()
        {
            if (HasTour())
            {
                pages.Add(GetFirstTourPage());
                pages.Add(GetSecondTourPage());
                pages.Add(GetThirdTourPage());
            }
        }

        private TourPage GetFirstTourPage()
        {
            return new TourPage
            {
                Order = 0,
                Id = TOUR_PAGE_1_ID,
                Title = string.Format(Localization.Messages.Tour1Title, Assets.ApplicationName),
                Description = string.Format(Localization.Messages.Tour1Description, Assets.ApplicationName, Assets.ApplicationName, Assets.Tenants, Assets.ApplicationName),
                ImageSource = TOUR_PAGE_1_IMAGE
    };
        }

        private TourPage GetSecondTourPage()
        {
            return new TourPage
            {
                Order = 1,
                Id = TOUR_PAGE_2_ID,
                Title = Localization.Messages.Tour2Title,
                Description = string.Format(Localization.Messages.Tour2Description, Assets.ApplicationName, Assets.ApplicationName, Assets.ApplicationName),
                ImageSource = TOUR_PAGE_2_IMAGE
    };
        }

        private TourPage GetThirdTourPage()
        {
            var page = new TourPage
            {
                Order = 2,
                Id = TOUR_PAGE_3_ID,
                Title = Localization.Messages.Tour3Title,
                Description = string.Format(Localization.Messages.Tour3Description, Assets.Tenants, Assets.ApplicationName, Assets.ApplicationName),
                ImageSource = TOUR_PAGE_3_IMAGE,
                NavigateText = Localization.Messages.Tour3NavigationText
            };
            // The third page alone gets a navigate action, and it opens the settings window.
            page.NavigateAction += NavigateToSettings;
            return page;
        }

        private void NavigateToSettings()
        {
            // The null-conditional call does nothing when no settings-window handler is
            // registered.
            Notifications.ShowSettingsWindow?.Invoke();
        }

        private Boolean HasTour()
        {
            bool hasTour = false;
            // A missing or unparsable value leaves hasTour false, so no pages are added.
            bool.TryParse(Configuration.hasTour, out hasTour);
            
            return hasTour;
        }
    }
}
