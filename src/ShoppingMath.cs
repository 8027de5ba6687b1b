/*
 * Totals a shopping list against offers and a budget without side effects. Evaluate merges the
 * lines per offer, adds cost, stock shortfall and upgrade gains, and marks the list affordable
 * only if every price is known, all units are in stock and the budget covers the cost.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RepoGeral {
internal static class ShoppingMath {
    internal const int UpgradeCount = 13;
    internal sealed class Offer {
        internal string Id, Name; internal int Price, Stock; internal int[] Gains; internal bool Known;
    }
    internal sealed class Line { internal string OfferId; internal int Quantity; }
    internal sealed class Result {
        internal long Cost, Remaining;
        internal int Units, UnknownUnits, UnavailableUnits;
        internal bool Affordable;
        internal bool PricesComplete = true;
        internal readonly int[] Gains = new int[UpgradeCount];
    }
    internal static Result Evaluate(IDictionary<string,Offer> stock, IEnumerable<Line> lines, int budget) {
        var result = new Result();
        var byOffer = new Dictionary<string,int>(StringComparer.Ordinal);
        foreach (var line in lines) if (line != null && !string.IsNullOrEmpty(line.OfferId) && line.Quantity > 0) {
            int n; byOffer.TryGetValue(line.OfferId, out n);
            // Duplicate lines are merged and capped at 1,000,000 units; lines A×2 and A×3 give 5.
            byOffer[line.OfferId] = (int)Math.Min(1000000L, (long)n + line.Quantity);
        }
        foreach (var item in byOffer) {
            int qty = item.Value; result.Units += qty;
            // Units with no offer or a negative price count as both unavailable and unknown and
            // mark prices incomplete.
            if (!stock.TryGetValue(item.Key, out Offer o) || o == null || o.Price < 0) {
                result.PricesComplete = false;
                result.UnavailableUnits += qty; result.UnknownUnits += qty; continue;
            }
            result.Cost += (long)o.Price * qty;
            // Stock 3 with quantity 5 adds 2 unavailable units; negative stock counts as 0.
            result.UnavailableUnits += Math.Max(0, qty - Math.Max(0, o.Stock));
            // Gains are summed only for known offers with exactly 13 entries, ignoring negatives
            // and saturating at int.MaxValue.
            if (!o.Known || o.Gains == null || o.Gains.Length != UpgradeCount) result.UnknownUnits += qty;
            else for (int i = 0; i < UpgradeCount; i++) result.Gains[i] = (int)Math.Min(int.MaxValue, (long)result.Gains[i] + (long)Math.Max(0, o.Gains[i]) * qty);
        }
        // A negative budget counts as 0; budget 100 with cost 130 leaves -30, so not affordable.
        result.Remaining = Math.Max(0, budget) - result.Cost;
        result.Affordable = result.PricesComplete && result.UnavailableUnits == 0 && result.Remaining >= 0;
        return result;
    }
    /// <summary>
    /// Negative inputs are clamped to zero before adding, in long so the sum cannot overflow.
    /// </summary>
    internal static long ProjectLevel(int current, int delta) { return Math.Max(0L, (long)current) + Math.Max(0L, (long)delta); }
}
}
