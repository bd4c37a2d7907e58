/*
 * Groups three chart series, count, weight and price, into one object so they can be passed around
 * together. Each series starts as its own empty ChartCollection.
 */
namespace AlarmCenter.Services.LDW
{
    public class MixedCollection
    {
        private ChartCollection _count;

        private ChartCollection _weight;

        private ChartCollection _price;

        public MixedCollection()
        {
            // Three separate instances, so points added to one series never appear in another.
            Count = new ChartCollection();
            Weight = new ChartCollection();
            Price = new ChartCollection();
        }

        public ChartCollection Count
        {
            get { return _count; }
            set
            {
                // Replacing a series swaps the reference only; the earlier object is not changed.
                _count = value;
            }
        }

        public ChartCollection Weight
        {
            get { return _weight; }
            set
            {
                _weight = value;
            }
        }

        public ChartCollection Price
        {
            get { return _price; }
            set { _price = value; }
        }
    }
}
