using System;

internal static class ObjectExtensions {
    /// <summary>
    /// Let and Pipe behave the same way, as do Tap and Also. Each runs the delegate on the
    /// receiver, even when it is null.
    /// </summary>
    public static R Let<T, R>(this T obj, Func<T, R> func) {
        return func(obj);
    }
    public static void Apply<T>(this T obj, Action<T> action) {
        action(obj);
    }
    public static T Tap<T>(this T obj, Action<T> action) {
        action(obj);
        return obj;
    }
    public static R Pipe<T, R>(this T obj, Func<T, R> func) {
        return func(obj);
    }
    public static T Also<T>(this T obj, Action<T> action) {
        action(obj);
        return obj;
    }

    /// <summary>
    /// Returns the current object if it is of type <typeparamref name="T"/>; otherwise, returns the specified fallback value.
    /// </summary>
    /// <remarks>This method enables fluent casting and fallback handling in situations where the object's type is not guaranteed. The original object is not modified.</remarks>
    /// <typeparam name="T">The type to which the current object should be cast.</typeparam>
    /// <param name="as_">The object to cast from.</param>
    /// <param name="by">The fallback object to return if the current object is not of type <typeparamref name="T"/>.</param>
    /// <returns>The current object if it is of type <typeparamref name="T"/>; otherwise, the specified fallback value.</returns>
    public static T CastOrDefault<T>(this object as_, T by) {
        if (as_ is T ret) {
            return ret;
        }
        return by;
    }

    /// <summary>
    /// Creates a copy of the current object if it implements the <see cref="ICloneable"/> interface; otherwise, returns the original object.
    /// </summary>
    /// <remarks>This method enables fluent cloning of objects when they implement <see cref="ICloneable"/>. If the object does not implement <see cref="ICloneable"/>, the method returns the original instance unchanged. Clone semantics depend on the implementation of <see cref="ICloneable"/> for the underlying type.</remarks>
    /// <param name="as_">The object to clone if it supports <see cref="ICloneable"/>.</param>
    public static object CloneIfCloneable(this object as_) {
        if (as_ is ICloneable clonable) {
            return clonable.Clone();
        }
        return as_;
    }

    /// <summary>
    /// A clone is preferred only when it is a T. Otherwise the object itself is used, and the
    /// fallback comes last. An ICloneable whose clone is not a T still gets cloned, and that copy
    /// is then discarded.
    /// </summary>
    public static T CloneOrCast<T>(this object as_, T by) {
        if (as_ is ICloneable clonable) {
            if (clonable.Clone() is T ret) {
                return ret;
            }
        }
        if (as_ is T ret_) {
            return ret_;
        }
        return by;
    }
    /// <summary>
    /// Returns the value provided by the current object through <see cref="IValueProvider"/> if it is of type <typeparamref name="T"/>.
    /// </summary>
    /// <remarks>If the current object implements <see cref="IValueProvider"/> and the provided value is of type <typeparamref name="T"/>, that value is returned. Otherwise, if the current object is of type <typeparamref name="T"/>, the object itself is returned. If neither condition is met, the fallback value is returned.</remarks>
    /// <typeparam name="T">The type of the value to return.</typeparam>
    /// <param name="as_">The object to read the value from.</param>
    /// <param name="by">The fallback value to use when neither the provided value nor the object is of type <typeparamref name="T"/>.</param>
    /// <returns>The provided value if it is of type <typeparamref name="T"/>; otherwise, the current object if it is of type <typeparamref name="T"/>; otherwise, the fallback value.</returns>
    public static T CopyOrCastCustom<T>(this object as_, T by) {
        if (as_ is IValueProvider cast) {
            if (cast.GetValue() is T ret) {
                return ret;
            }
        }
        if (as_ is T ret_) {
            return ret_;
        }
        return by;
    }
    /// <summary>
    /// Returns the value provided by the current object through <see cref="IValueProvider"/>, or the object itself if it does not implement that interface.
    /// </summary>
    /// <param name="as_">The object to read the value from. May be null.</param>
    /// <returns>The provided value if the object implements <see cref="IValueProvider"/>; otherwise, the current object.</returns>
    public static object CopyCustom(this object as_) {
        if (as_ is IValueProvider cast) {
            return cast.GetValue();
        }
        return as_;
    }
}
