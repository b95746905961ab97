/*
 * Holds one purchase element, as built by LoadPurchase.
 */
using System;

namespace Fluids.Content
{
    public class PurchaseTemplate
    {
        public readonly String ID;
        public readonly String Image;
        public readonly String Name;
        /// <summary>
        /// Holds the purchase's text attribute, with the escaped line breaks already converted.
        /// </summary>
        public readonly String Description;
        public readonly float Money;
        public readonly int Amulets;
        /// <summary>
        /// Split from the "ids" attribute on '|'; an absent attribute yields one empty string.
        /// </summary>
        public readonly String[] Ids;

        public PurchaseTemplate(String id, float money, int amulets, String name, String description, String icon, String[] ids)
        {
            ID = id;
            Money = money;
            Amulets = amulets;
            Name = name;
            Image = icon;
            Description = description;
            Ids = ids;
        }
    }
}
