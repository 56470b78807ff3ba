// Stand-in for the AndroidX RecyclerView and CardView bindings, which cannot be had without Android:
// a RecyclerView that creates and binds one view holder for every position of its adapter, all at once.
using System.Collections.Generic;
using Android.Content;
using Android.Views;
using Android.Widget;

namespace AndroidX.RecyclerView.Widget
{
    public class RecyclerView(Context context) : ViewGroup(context)
    {
        readonly List<ViewHolder> holders = new();
        Adapter adapter;

        public bool HasFixedSize { get; set; }

        /// <summary>
        /// Layout manager, item animator and smooth scrolling are ignored here, so items are never
        /// placed, animated or scrolled as the real RecyclerView does.
        /// </summary>
        public void SetItemAnimator(ItemAnimator animator) { }
        public void SetLayoutManager(LayoutManager layout) { }
        public void SmoothScrollToPosition(int position) { }
        public Adapter GetAdapter() => adapter;

        public void SetAdapter(Adapter adapter)
        {
            if (this.adapter != null) this.adapter.view = null;
            this.adapter = adapter;
            adapter.view = this;
            while (holders.Count > 0) Drop();
            BindAll();
        }

        // Binds every position again, reusing the holders and adding or dropping them to match ItemCount
        void BindAll()
        {
            while (holders.Count > adapter.ItemCount) Drop();
            for (int position = 0; position < adapter.ItemCount; position++)
            {
                bool created = position == holders.Count;
                // Always passes view type 0, where the real RecyclerView passes the adapter's
                // GetItemViewType for the position.
                if (created) holders.Add(adapter.OnCreateViewHolder(this, 0));
                adapter.OnBindViewHolder(holders[position], position);
                if (created) AddView(holders[position].ItemView);
            }
        }

        void Drop()
        {
            holders.RemoveAt(holders.Count - 1);
            RemoveViewAt(holders.Count);
        }

        public abstract class Adapter
        {
            internal RecyclerView view;

            public abstract int ItemCount { get; }
            public abstract ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType);
            public abstract void OnBindViewHolder(ViewHolder holder, int position);

            public void NotifyDataSetChanged() => view?.BindAll();
            public void NotifyItemChanged(int position)
            {
                if (view != null) OnBindViewHolder(view.holders[position], position);
            }
        }

        public class ViewHolder(View itemView)
        {
            public View ItemView => itemView;
        }

        public class ItemAnimator { }

        public class LayoutManager { }
    }

    public class LinearLayoutManager : RecyclerView.LayoutManager
    {
        public const int Horizontal = 0;

        public LinearLayoutManager(Context context) { }
        public LinearLayoutManager(Context context, int orientation, bool reverseLayout) { }
    }
}

namespace AndroidX.CardView.Widget
{
    public class CardView(Context context) : FrameLayout(context)
    {
        public float Radius { get; set; }
        public float CardElevation { get; set; }
        public bool UseCompatPadding { get; set; }
    }
}
