/*
 * Builds a SerializableEntityStateType from an EntityState subclass. It throws ArgumentException
 * for null or any other type. It also writes the type into the private _stateType field, which is
 * looked up once by reflection.
 */
using System;
using System.Reflection;
using EntityStates;

namespace IvoryBastion
{
    /// <summary>
    /// Creates a SerializableEntityStateType from a real EntityState subclass, also setting its
    /// cached type field through reflection.
    /// </summary>
    internal static class BastionStateType
    {
        static readonly FieldInfo cachedType = typeof(SerializableEntityStateType).GetField(
            "_stateType", BindingFlags.Instance | BindingFlags.NonPublic);

        internal static SerializableEntityStateType For<T>() where T : EntityState { return For(typeof(T)); }

        internal static SerializableEntityStateType For(Type type)
        {
            if (type == null || !type.IsSubclassOf(typeof(EntityState)))
                throw new ArgumentException("An EntityState subclass is required.", "type");
            object serializable = new SerializableEntityStateType(type);
            // The value is boxed as object so SetValue changes the same copy that is then unboxed
            // and returned. This step is skipped if the field lookup found nothing.
            cachedType?.SetValue(serializable, type);
            return (SerializableEntityStateType)serializable;
        }
    }
}
