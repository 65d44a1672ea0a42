/*
 * Reflection-based helpers that walk the ribbon tree of a loaded customization section. Every
 * public collection-typed property of the ribbon root is a starting point, and any element
 * exposing an Items collection is descended into, so container types are covered without being
 * named. GetUpdateElements and FindElement build on RecurseCUIElements with different predicates.
 * The remaining helpers filter by type, walk up Parent links, flatten a subtree or detach an
 * element from its parent's Items.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.Customization;


namespace Autodesk.AutoCAD.AcSeamless
{
    static class RibbonHelper
    {
        /// <summary>
        /// With updateVersion given, only that exact version matches, otherwise any version above
        /// 0; a null or empty updateSource accepts every source. For example, (cui, 3) returns each
        /// element at version 3 from any source. Matched containers are still descended into, so
        /// their matching children are returned too.
        /// </summary>
        public static List<CustomizationElement> GetUpdateElements(CustomizationSection cui, int? updateVersion = null, string updateSource = null)
        {
            return RecurseCUIElements(cui, new Func<CustomizationElement, bool>(x =>
            {
                if (x.Revision != null)
                {
                    if (updateVersion.HasValue ? x.Revision.UpdateVersion == updateVersion.Value : x.Revision.UpdateVersion > 0)
                    {
                        return string.IsNullOrEmpty(updateSource) || updateSource.Equals(x.Revision.UpdateSource);
                    }
                }
                return false;
            }), false);
        }

        /// <summary>
        /// Returns the first element in depth-first order whose ElementID equals id, or null; a
        /// match's children are not searched.
        /// </summary>
        public static CustomizationElement FindElement(CustomizationSection cui, string id)
        {
            return RecurseCUIElements(cui, new Func<CustomizationElement, bool>(x =>
            {
                return x.ElementID != null && x.ElementID.Equals(id);
            }), true).FirstOrDefault();
        }
        /// <summary>
        /// Going through object lets the cast compile for an unconstrained T, and the is check
        /// guarantees it succeeds.
        /// </summary>
        public static IEnumerable<T> FindElement<T>(RibbonItemCollection items)
        {
            return from x in items.Cast<RibbonItem>() where x is T select (T)(object)x;
            
        }

        public static IEnumerable<T> FindElement<T>(IEnumerable<RibbonItem> items)
        {
            return from x in items where x is T select (T)(object)x;
        }
        /// <summary>
        /// Starts at the immediate parent, never the item itself, and returns null once the chain
        /// reaches a parent that is not a RibbonItem.
        /// </summary>
        public static RibbonItem FindParent<T>(RibbonItem item)
        {
            var parent = item.Parent as RibbonItem;
            if(parent != null)
            {
                do
                {
                    if (parent is T)
                        return parent;

                    parent = parent.Parent as RibbonItem;
                } while (parent != null);
            }

            return null;
        
        }

        /// <summary>
        /// Results come in pre-order, each element before its descendants, with collections taken
        /// in the property order reflection returns.
        /// </summary>
        public static List<CustomizationElement> RecurseCUIElements(CustomizationSection cui,
            Func<CustomizationElement, bool> func,
            bool stopRecurseWhenTrue = false)
        {
            var updatedElements = new List<CustomizationElement>();


            foreach (var prop in cui.MenuGroup.RibbonRoot.GetType().GetProperties())
            {
                if (typeof(CustomizationCollection).IsAssignableFrom(prop.PropertyType))
                {
                    var ribbonItems = prop.GetValue(cui.MenuGroup.RibbonRoot) as CustomizationCollection;
                    if (ribbonItems != null)
                    {

                        foreach (CustomizationElement item in ribbonItems.Cast<CustomizationElement>())
                        {
                            RecurseSubItems(item, updatedElements, func, stopRecurseWhenTrue);
                        }
                    }
                }
            }

            return updatedElements;
        }

        private static void RecurseSubItems(CustomizationElement item,
            List<CustomizationElement> updatedElements,
            Func<CustomizationElement, bool> func,
            bool stopRecurseWhenTrue)
        {
            var recurseItems = true;

            // With stopRecurseWhenTrue, a matched element's descendants are skipped; an element
            // without a CollectionBase Items property is treated as a leaf.
            if (func.Invoke(item))
            {
                updatedElements.Add(item);
                recurseItems = !stopRecurseWhenTrue;
            }

            if (recurseItems)
            {
                PropertyInfo subItem = item.GetType().GetProperty("Items");
                if(subItem != null)
                {
                    var items = subItem.GetValue(item) as CollectionBase;
                    if(items != null)
                    {
                        foreach (CustomizationElement i in items.Cast<CustomizationElement>())
                        {
                            RecurseSubItems(i, updatedElements, func, stopRecurseWhenTrue);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns item followed by all its descendants in pre-order; a leaf gives a one-element
        /// list.
        /// </summary>
        public static List<RibbonItem> Flatten(RibbonItem item)
        {
            var output = new List<RibbonItem>();
            output.Add(item);

            PropertyInfo subItem = item.GetType().GetProperty("Items");
            if (subItem != null)
            {
                var items = subItem.GetValue(item) as CollectionBase;
                if (items != null)
                {
                    var list = items.Cast<RibbonItem>().ToList();
                    foreach (var ri in list)
                    {
                        output = output.Concat(Flatten(ri)).ToList();
                    }
                }
            }

            return output;
        }

        public static void RemoveSelfFromParent(RibbonItem item)
        {
            // Does nothing when there is no parent or the parent has no RibbonItemCollection named
            // Items.
            if (item.Parent != null)
            {
                var property = item.Parent.GetType().GetProperty("Items");
                if (property != null)
                {
                    var collection = property.GetValue(item.Parent) as RibbonItemCollection;
                    if (collection != null)
                        collection.Remove(item);
                }
            }
        }

        /// <summary>
        /// If we merged panel in without any buttons and the entire panel moves.. the empty panel 
        /// will be added back into the revert process.. need to catch this by removing it...
        /// </summary>
        public static bool RemoveEmptyContainer(RibbonItem item)
        {
            // Only rows and sub-panels are treated as containers here. An Items property that is
            // not a RibbonItemCollection counts as empty, and in both cases the item is detached
            // and true is returned.
            if (item is RibbonRow || item is AbstractRibbonSubPanel)
            {
                var property = item.GetType().GetProperty("Items");
                if (property != null)
                {
                    var collection = property.GetValue(item) as RibbonItemCollection;
                    if (collection != null)
                    {
                        if (collection.Count == 0)
                        {
                            RemoveSelfFromParent(item);
                            return true;
                        }
                    }
                    else
                    {
                        RemoveSelfFromParent(item);
                        return true;
                    }
                }
            }


            return false;
        }
    }
}
