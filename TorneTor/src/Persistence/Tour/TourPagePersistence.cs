/*
 * Stores TourPage records one at a time and loads them all as a list.
 */
using System.Collections.Generic;

namespace TorneTor.Persistence.Tour
{
    public interface TourPagePersistence
    {
        void StoreTourPage(TourPage tourPage);

        List<TourPage> LoadAll();
    }
}
