/*
 * Describes one node of a grouping tree: a display name, a grouping type, an arbitrary filter
 * object and child nodes exposed through their default collection view. Equality compares these
 * values and treats both filters and child lists as unordered sets, so two trees built separately
 * can still match.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;

namespace QuavaVex.ViewModels
{
    public class GroupFilter : IEquatable<GroupFilter>
    {
        #region Constructors

        public GroupFilter(string displayName, GroupingType grouping, object filter, bool rootLevel = false)
        {
            DisplayName = displayName;
            Filter = filter;
            Grouping = grouping;
            SubGroups = new ObservableCollection<GroupFilter>();
            // Because this is the default view of SubGroups, a sort added here shows in any
            // binding to that collection.
            SubGroupsView = CollectionViewSource.GetDefaultView(SubGroups);
            RootLevel = rootLevel;

            // Only distribution-list groupings sort their children by DisplayName; other types
            // keep insertion order.
            if (Grouping == GroupingType.ByDistributionList)
            {
                SubGroupsView.SortDescriptions.Add(new SortDescription("DisplayName", ListSortDirection.Ascending));
            }
        }

        #endregion

        #region Properties

        public string DisplayName
        {
            get;
            private set;
        }

        public ObservableCollection<GroupFilter> SubGroups
        {
            get;
            private set;
        }

        public ICollectionView SubGroupsView
        {
            get;
            private set;
        }

        public object Filter
        {
            get;
            set;
        }

        public GroupingType Grouping
        {
            get;
            private set;
        }

        public bool IsExpanded
        {
            get;
            set;
        }

        public bool RootLevel
        {
            get;
            private set;
        }
        #endregion

        #region Methods

        /// <summary>
        /// Children are compared both ways with Except, which recurses into this Equals through the
        /// default comparer. Order and duplicates are ignored, so {a, a, b} equals {b, a}.
        /// </summary>
        public bool Equals(GroupFilter other)
        {
            if ((object)this == (object)other)
            {
                return true;
            }
            return other != null
                   && AreFiltersEqual(other.Filter)
                   && DisplayName.Equals(other.DisplayName)
                   && Grouping == other.Grouping
                   && RootLevel == other.RootLevel
                   && SubGroups.Except(other.SubGroups).Count() == 0
                   && other.SubGroups.Except(SubGroups).Count() == 0;
        }

        /// <summary>
        /// Two enumerables count as equal when they hold the same distinct items in any order. An
        /// enumerable against a non-enumerable, or two unequal scalars, gives false.
        /// </summary>
        private bool AreFiltersEqual(object otherFilter)
        {
            if (object.Equals(Filter, otherFilter))
            {
                return true;
            }

            if (this.Filter is IEnumerable && otherFilter is IEnumerable)
            {
                var thisFilterList = (Filter as IEnumerable).Cast<object>();
                var otherFilterList = (otherFilter as IEnumerable).Cast<object>();

                return thisFilterList.Except(otherFilterList).Count() == 0 && otherFilterList.Except(thisFilterList).Count() == 0;
            }

            return false;
        }

        /// <summary>
        /// Hashes only Grouping and DisplayName, both of which Equals requires to match, so equal
        /// filters hash alike; a null DisplayName adds nothing.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = 17;
            hash = hash * 23 + Grouping.GetHashCode();
            if (DisplayName != null)
            {
                hash = hash * 23 + DisplayName.GetHashCode();
            }
            return hash;
        }

        #endregion
    }
}
