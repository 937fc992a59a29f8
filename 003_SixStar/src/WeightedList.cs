/*
 * Stores items with integer weights in two parallel lists and draws items or indexes at random in
 * proportion to those weights. _totalWeight holds the sum of all weights plus one, and Add, Remove
 * and RemoveAt keep it in step. Each draw takes RandomNumber.Get(1, total) and walks a running sum
 * of weights until the sum reaches the draw. The predicate draws build filtered copies of items
 * and weights and run the same walk over them.
 */
using System;
using System.Collections.Generic;
using GTA;

public class WeightedList<T> {
    private readonly List<T> _list;
    private readonly List<int> _weights;
    private int _totalWeight = 1;

    public WeightedList() {
        _list = new List<T>();
        _weights = new List<int>();
    }

    public WeightedList(int capacity) {
        _list = new List<T>(capacity);
        _weights = new List<int>(capacity);
    }

    /// <summary>
    /// Weights below 1 are refused with false. Adding an item already present adds the weight to
    /// its existing entry instead of creating a second one.
    /// </summary>
    public bool Add(T item, int weight = 1) {
        if (weight < 1)
            return false;

        if (!_list.Contains(item)) {
            _list.Add(item);
            _weights.Add(weight);
            _totalWeight += weight;
        } else {
            _weights[_list.IndexOf(item)] += weight;
            _totalWeight += weight;
        }

        return true;
    }

    public bool Remove(T item) {
        if (!_list.Contains(item)) return false;
        var i = _list.IndexOf(item);
        _totalWeight -= _weights[i];
        _weights.RemoveAt(i);
        _list.Remove(item);
        return true;
    }

    public bool RemoveAt(int idx) {
        if (_list.Count <= idx) return false;
        _totalWeight -= _weights[idx];
        _weights.RemoveAt(idx);
        _list.RemoveAt(idx);

        return true;
    }

    /// <summary>
    /// Returns the internal list itself; changing it directly leaves _weights and _totalWeight out
    /// of step.
    /// </summary>
    public List<T> GetList() {
        return _list;
    }

    public List<int> GetWeights() {
        return _weights;
    }

    public void TrimExcess() {
        _list.TrimExcess();
        _weights.TrimExcess();
    }

    /// <summary>
    /// With a single item, no number is drawn. For example, weights 2 and 3 give running sums 2 and
    /// 5, so a draw of 1–2 picks index 0 and 3–5 picks index 1. A draw above every running sum
    /// falls back to index 0.
    /// </summary>
    public int GetRandomIndex() {
        if (_list.Count == 1) return 0;
        var rdm = RandomNumber.Get(1, _totalWeight);
        var cumWeight = 0;

        for (var i = 0; i < _weights.Count; i++) {
            cumWeight += _weights[i];

            if (rdm <= cumWeight)
                return i;
        }

        return 0;
    }

    /// <summary>
    /// Uses the same walk as GetRandomIndex but returns the item; on an empty list the fallback
    /// _list[0] throws ArgumentOutOfRangeException.
    /// </summary>
    public T GetRandomElement() {
        if (_list.Count == 1) return _list[0];

        var rdm = RandomNumber.Get(1, _totalWeight);
        var cumWeight = 0;

        for (var i = 0; i < _weights.Count; i++) {
            cumWeight += _weights[i];

            if (rdm <= cumWeight)
                return _list[i];
        }

        return _list[0];
    }

    public T GetRandomElementMatchingPredicate(Predicate<T> predicate) {
        // With one matching item this returns it without drawing a random number.
        if (_list.Count == 1 && predicate(_list[0]))
            return _list[0];

        var possibleItems = new List<T>();
        var weights = new List<int>();
        // Starts at 1 like _totalWeight, so the draw range is built the same way as in the
        // unfiltered draws.
        var localTotal = 1;

        for (int i = 0; i < _list.Count; i++) {
            if (predicate(_list[i])) {
                possibleItems.Add(_list[i]);
                weights.Add(_weights[i]);
                localTotal += _weights[i];
            }
        }

        if (possibleItems.Count == 0)
            return default(T);

        var rdm = RandomNumber.Get(1, localTotal);
        var cumWeight = 0;

        for (var i = 0; i < weights.Count; i++) {
            cumWeight += weights[i];

            if (rdm <= cumWeight)
                return possibleItems[i];
        }

        return possibleItems[0];
    }

    public int GetRandomIndexMatchingPredicate(Predicate<T> predicate) {
        // A single item that fails the predicate falls through the filter and ends at -1.
        if (_list.Count == 1 && predicate(_list[0]))
            return 0;

        var possibleIdexes = new List<int>();
        var weights = new List<int>();
        var localTotal = 1;

        for (var i = 0; i < _list.Count; i++) {
            if (predicate(_list[i])) {
                possibleIdexes.Add(i);
                weights.Add(_weights[i]);
                localTotal += _weights[i];
            }
        }

        if (possibleIdexes.Count == 0)
            return -1;

        var rdm = RandomNumber.Get(1, localTotal);
        var cumWeight = 0;

        for (var i = 0; i < weights.Count; i++) {
            cumWeight += weights[i];

            if (rdm <= cumWeight)
                return possibleIdexes[i];
        }

        return possibleIdexes[0];
    }

    public int Count() {
        return _list.Count;
    }
}
