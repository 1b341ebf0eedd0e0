/*
 * Passes a value into a function so a query chain can continue.
 */
using System;

namespace ObmeLia.Persistence.Helpers {
    public static class ExtensionMethods {
        public static TResult Apply<T, TResult>(this T value, Func<T, TResult> func) => func(value);
    }
}
