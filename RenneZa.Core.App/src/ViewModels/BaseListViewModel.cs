using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using System.Collections;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Input;
using Avalonia.Collections;
using System.Threading.Tasks;
using RenneZa.Device.App.Extensions;
using RenneZa.Core.App.Messages;

namespace RenneZa.Core.App.ViewModels
{
    /// <summary>
    /// Every list view model may be registered for this message, so each one checks that it is the
    /// intended target before acting.
    /// </summary>
    public abstract class BaseListViewModel : ViewModelBase, IRecipient<BaseListSelectionChanged>
    {
        public void Receive(BaseListSelectionChanged message)
        {
            // The sender is compared by reference, so only the instance named in the message
            // updates its selection.
            if (this != message.Value.selectionManager)
                return;

            OnBaseListSelectionChanged(message.Value.selectedItems);
        }
        protected abstract void OnBaseListSelectionChanged(IList list);
    }

    public partial class BaseListViewModel<T> : BaseListViewModel
    {
        [ObservableProperty] private bool _isProcessingList;
        [ObservableProperty] private AvaloniaList<T> _fullBaseList;

        public AvaloniaList<T> SelectedFilteredBaseList { get; }
        public AvaloniaList<T> FilteredBaseList { get; }
        public BaseListViewModel()
        {
            FullBaseList = new AvaloniaList<T>();
            SelectedFilteredBaseList = new AvaloniaList<T>();
            FilteredBaseList = new AvaloniaList<T>();

            FullBaseList.CollectionChanged += BaseListOnCollectionChanged;
            SelectedFilteredBaseList.CollectionChanged += SelectedFilteredBaseListOnCollectionChanged;
        }
        /// <summary>
        /// The given list is used as is, not copied, so changes the caller makes to it flow into
        /// the filtered view.
        /// </summary>
        protected BaseListViewModel(AvaloniaList<T> baseList)
        {
            FullBaseList = baseList;
            SelectedFilteredBaseList = new AvaloniaList<T>();
            FilteredBaseList = new AvaloniaList<T>();

            FullBaseList.CollectionChanged += BaseListOnCollectionChanged;
            SelectedFilteredBaseList.CollectionChanged += SelectedFilteredBaseListOnCollectionChanged;
        }
        private void SelectedFilteredBaseListOnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            OnSelectedCollectionChanged();
            OnPropertyChanged(nameof(SelectedFilteredBaseListCount));
            OnPropertyChanged(nameof(IsAnySelectedBaseList));
        }
        private void BaseListOnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateFilteredCollection(e.NewItems, e.OldItems, e.Action);
            OnFullCollectionChanged();
            OnPropertyChanged(nameof(FullBaseListCount));
            OnPropertyChanged(nameof(FilteredBaseListCount));
            // The selected count is raised here too, so bindings refresh after any change to the
            // full list.
            OnPropertyChanged(nameof(SelectedFilteredBaseListCount));
        }
        private void UpdateFilteredCollection(IList? newItems, IList? oldItems, NotifyCollectionChangedAction action)
        {
            var anyChanges = false;
            // A Reset event carries no new items, so the filtered view stays empty until
            // ResetFilteredBaseList rebuilds it.
            if (action == NotifyCollectionChangedAction.Reset)
            {
                FilteredBaseList.Clear();
                anyChanges = true;
            }

            // Removing by value drops the first equal item from the filtered view, and items not
            // in it are simply ignored. New items that pass the filter are appended at the end, so
            // the filtered order need not match the full list's order.
            oldItems?.Cast<T>().ForEach(x =>
            {
                if (FilteredBaseList.Remove(x))
                    anyChanges = true;
            });
            newItems?.Cast<T>().Where(FilterItem).ForEach(x =>
            {
                FilteredBaseList.Add(x);
                anyChanges = true;
            });
            if (anyChanges)
                OnFilteredCollectionChanged();
        }
        protected virtual void OnFullCollectionChanged()
        {

        }
        protected virtual void OnFilteredCollectionChanged()
        {

        }
        protected virtual void OnSelectedCollectionChanged()
        {

        }
        /// <summary>
        /// By default every item passes, so the filtered view mirrors the full list.
        /// </summary>
        protected virtual bool FilterItem(T item) => true;
        protected void ResetFilteredBaseList()
        {
            FilteredBaseList.Clear();
            FullBaseList.Where(FilterItem).ForEach(x => FilteredBaseList.Add(x));
        }

        #region UI Utility
        public int FullBaseListCount => FullBaseList.Count;
        public int FilteredBaseListCount => FilteredBaseList.Count;
        public int SelectedFilteredBaseListCount => SelectedFilteredBaseList.Count;
        public bool IsAnySelectedBaseList => SelectedFilteredBaseListCount > 0;
        #endregion
        public override Task UnloadAsync()
        {
            // The handlers are detached so that a full list passed in from outside does not keep
            // this instance updating after unload.
            FullBaseList.CollectionChanged -= BaseListOnCollectionChanged;
            SelectedFilteredBaseList.CollectionChanged -= SelectedFilteredBaseListOnCollectionChanged;
            _isUnloaded = true;
            return base.UnloadAsync();
        }
        private bool _isUnloaded;
        /// <summary>
        /// A view shown again after an unload (a page whose tab was left) follows the lists again.
        /// </summary>
        public override void Register()
        {
            base.Register();
            if (!_isUnloaded)
                return;
            _isUnloaded = false;
            FullBaseList.CollectionChanged -= BaseListOnCollectionChanged;
            FullBaseList.CollectionChanged += BaseListOnCollectionChanged;
            SelectedFilteredBaseList.CollectionChanged += SelectedFilteredBaseListOnCollectionChanged;
            SelectedFilteredBaseList.Clear();
            ResetFilteredBaseList();
        }
        protected override void OnBaseListSelectionChanged(IList list)
        {
            // The whole selection is replaced on each change, not diffed. An empty list clears it.
            SelectedFilteredBaseList.Clear();
            list.Cast<T>().ForEach(x => SelectedFilteredBaseList.Add(x));
        }
        #region Movement Commands

        public ICommand MoveToTopCommand => CreateCommand(MoveToTop);
        private async Task MoveToTop()
        {
            // This guards against a second move starting while one is still awaiting
            // post-processing. The finally block clears the flag on every path, including an empty
            // selection.
            if (IsProcessingList)
                return;

            try
            {
                IsProcessingList = true;
                // This snapshot means that list changes made while moving cannot alter the set
                // being iterated.
                var selected = SelectedFilteredBaseList.ToList();
                if (selected.Count == 0)
                    return;

                var collectionChanged = false;
                // Each item is inserted at index 0, which pushes the previous ones down, so the
                // selection is walked in reverse to keep its order at the top. Example: selection
                // [A, B] inserts B, then A, giving A, B, ...
                selected.Reverse();
                selected.ForEach(x =>
                {
                    // Skip if already at top
                    if (FullBaseList.IndexOf(x) == 0)
                        return;

                    // Attempt to remove at current position and insert at #0
                    if (!FullBaseList.Remove(x))
                        return;

                    // Successfully moved to top
                    collectionChanged = true;

                    // This will move the item's position but will maintain selection
                    FullBaseList.Insert(0, x);
                });

                // Notify down-stream that data changed only if things did move
                if (collectionChanged)
                    await ListMovePostProcessing();
            }
            finally
            {
                IsProcessingList = false;
            }
        }
        public ICommand MoveUpCommand => CreateCommand(MoveUp);
        private async Task MoveUp()
        {
            if (IsProcessingList)
                return;

            try
            {
                IsProcessingList = true;
                // Top first, so selected neighbours move as one block.
                var selected = SelectedFilteredBaseList.OrderBy(FullBaseList.IndexOf).ToList();
                if (selected.Count == 0)
                    return;

                // Move item up 1
                var collectionChanged = false;
                selected.ForEach(x =>
                {
                    // Calculate current position and desired position
                    var tgt = FullBaseList.IndexOf(x) - 1;

                    // Skip if already at top, or below a selected item that stayed there
                    if (tgt < 0 || selected.Contains(FullBaseList[tgt]))
                        return;

                    // Attempt to remove at current position and insert at desired position
                    if (!FullBaseList.Remove(x))
                        return;

                    // Successfully moved up
                    collectionChanged = true;

                    // This will move the item's position but will maintain selection
                    FullBaseList.Insert(tgt, x);
                });

                // Notify down-stream that data changed only if things did move
                if (collectionChanged)
                    await ListMovePostProcessing();
            }
            finally
            {
                IsProcessingList = false;
            }
        }
        public ICommand MoveDownCommand => CreateCommand(MoveDown);
        private async Task MoveDown()
        {
            if (IsProcessingList)
                return;

            try
            {
                IsProcessingList = true;
                // Bottom first, so selected neighbours move as one block.
                var selected = SelectedFilteredBaseList.OrderByDescending(FullBaseList.IndexOf).ToList();
                if (selected.Count == 0)
                    return;

                // Move item down 1
                var collectionChanged = false;
                selected.ForEach(x =>
                {
                    // Calculate current position and desired position
                    var tgt = FullBaseList.IndexOf(x) + 1;

                    // Skip if already at bottom, or above a selected item that stayed there
                    if (tgt >= FullBaseList.Count || selected.Contains(FullBaseList[tgt]))
                        return;

                    // Attempt to remove at current position and insert at desired position
                    if (!FullBaseList.Remove(x))
                        return;

                    // Successfully moved down
                    collectionChanged = true;

                    // This will move the item's position but will maintain selection
                    FullBaseList.Insert(tgt, x);
                });

                // Notify down-stream that data changed only if things did move
                if (collectionChanged)
                    await ListMovePostProcessing();
            }
            finally
            {
                IsProcessingList = false;
            }
        }
        public ICommand MoveToBottomCommand => CreateCommand(MoveToBottom);
        private async Task MoveToBottom()
        {
            if (IsProcessingList)
                return;

            try
            {
                IsProcessingList = true;
                var selected = SelectedFilteredBaseList.ToList();
                if (selected.Count == 0)
                    return;

                var collectionChanged = false;
                // This is not reversed, unlike MoveToTop. Appending in selection order leaves the
                // last selected item at the very bottom.
                selected.ForEach(x =>
                {
                    // Skip if already at bottom
                    if (FullBaseList.IndexOf(x) == FullBaseList.Count - 1)
                        return;

                    // Attempt to remove at current position and append at the end
                    if (!FullBaseList.Remove(x))
                        return;

                    // Successfully moved to bottom
                    collectionChanged = true;

                    // This will move the item's position but will maintain selection
                    FullBaseList.Add(x);
                });

                // Notify down-stream that data changed only if things did move
                if (collectionChanged)
                    await ListMovePostProcessing();
            }
            finally
            {
                IsProcessingList = false;
            }
        }
        /// <summary>
        /// This runs only when at least one item actually changed position.
        /// </summary>
        protected virtual Task ListMovePostProcessing() => Task.CompletedTask;
        #endregion

        protected void ReplaceBaseList(AvaloniaList<T> baseList)
        {
            // The handler is detached first so that the old list stops feeding the filtered view
            // after the swap.
            FullBaseList.CollectionChanged -= BaseListOnCollectionChanged;
            FullBaseList = baseList;
            FullBaseList.CollectionChanged += BaseListOnCollectionChanged;
            // The old selection may hold items that are not in the new list. Clearing it also
            // raises the selected count and IsAnySelectedBaseList through its own handler.
            SelectedFilteredBaseList.Clear();

            ResetFilteredBaseList();

            OnPropertyChanged(nameof(FullBaseListCount));
            OnPropertyChanged(nameof(FilteredBaseListCount));
        }
    }
}
