/*
 * Extension methods that invoke a method or read an instance field by name through reflection,
 * including non-public members. When the lookup fails they throw InvalidOperationException naming
 * the member and the type.
 */
using System;

namespace LanteRel.Utils
{
    public static class ReflectionUtil
    {
        public static object InvokeMethod(this object obj, string methodName,
                                          params object[] methodParams)
        {
            // If several overloads share the name, GetMethod throws AmbiguousMatchException
            // instead of choosing one.
            var methodInfo = obj.GetType().GetMethod(methodName,
                    System.Reflection.BindingFlags.NonPublic |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.Static |
                    System.Reflection.BindingFlags.Instance);
            if (methodInfo == null)
                throw new InvalidOperationException(
                    methodName + " is not a member of " + obj.GetType().Name);
            return methodInfo.Invoke(obj, methodParams);
        }

        // Getting access to private fields
        public static T GetPrivateField<T>(this object obj, string fieldName, Type targetType)
        {    
            // The overload taking targetType lets callers name a base type, because fields
            // declared private on a base class are not found through the derived runtime type with
            // these flags.
            var fieldInfo = targetType.GetField(
                fieldName, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            if (fieldInfo == null)
                throw new InvalidOperationException(
                    fieldName + $" is not a member of {targetType.Name}");
            return (T)fieldInfo.GetValue(obj);
        }

        public static T GetPrivateField<T>(this object obj, string fieldName) {
            return obj.GetPrivateField<T>(fieldName, obj.GetType());
        }
    }
}
