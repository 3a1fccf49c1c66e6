/*
 * Declares a store contract whose request methods return nothing, so product data and purchase
 * outcomes reach callers only through its three events.
 */
using System;
using System.Collections.Generic;

namespace Dalrotia.VPN.Core
{
    public interface IStoreClient
    {
        event EventHandler<Dalrotia.Messaging.EventArgs<ProductCatalogue>> ProductsChanged;
        event EventHandler<Dalrotia.Messaging.EventArgs<string>> Purchased;
        event EventHandler<Dalrotia.Messaging.EventArgs<string>> PurchaseFailed;

        string Receipt { get; }

        void RequestProductData(List<string> productIds);
        void RequestProductPurchase(string productId);
    }
}
