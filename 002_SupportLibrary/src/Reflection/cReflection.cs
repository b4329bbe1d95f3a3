namespace SupportLibrary.Reflection
{
  using System;
  using System.Collections.Generic;
  using System.Reflection;
  using System.Reflection.Emit;

  /// <summary>
  /// Static lookup helpers for types, members and events by name; most return null or false instead
  /// of throwing when nothing matches.
  /// </summary>
  public static class cReflection
  {
    /// <summary>
    /// Tries to get a Type by name from the assembly.
    /// </summary>
    /// <param name="name"></param>
    /// <param name="assembly"></param>
    /// <returns></returns>
    public static Type FindType(string name, Assembly assembly)
    {
      // A null assembly gives null rather than an exception.
      if (assembly != null)
      {
        try
        {
          // Assembly.GetType needs the full name including the namespace and returns null when no
          // type matches.
          return assembly.GetType(name);
        }
        catch { } // not found
      }
      return null;
    }

    /// <summary>
    /// Tries to get a Type by name from the Type list.
    /// </summary>
    /// <param name="name"></param>
    /// <param name="type_list"></param>
    /// <returns></returns>
    public static Type FindType(string name, Type[] type_list)
    {
      if (type_list != null)
      {
        // Matches the short Name only, so two types with the same name in different namespaces
        // resolve to the first in the list.
        foreach (Type t in type_list)
        {
          if (t != null && t.Name == name)
          {
            return t;
          }
        }
      }
      return null;
    }

    /// <summary>
    /// Tries to get an Interface Type by name from the Type t.
    /// </summary>
    /// <param name="name"></param>
    /// <param name="t"></param>
    /// <returns></returns>
    public static Type FindInterface(string name, Type t)
    {
      if (t != null)
      {
        try
        {
          // GetInterface throws AmbiguousMatchException when the name fits more than one
          // interface; the catch turns that into null.
          return t.GetInterface(name);
        }
        catch { } // not found
      }
      return null;
    }

    /// <summary>
    /// Tries to get an Interface Type by name from the Type list.
    /// </summary>
    /// <param name="name"></param>
    /// <param name="i_list"></param>
    /// <returns></returns>
    public static Type FindInterface(string name, Type[] i_list)
    {
      if (i_list != null)
      {
        // Compares the short Name only, and the first match wins.
        foreach (var i in i_list)
        {
          if (i != null && i.Name == name)
          {
            return i;
          }
        }
      }
      return null;
    }

    /// <summary>
    /// Checks whether the class type implements the interface type.
    /// </summary>
    /// <param name="class_type"></param>
    /// <param name="interface_type"></param>
    /// <returns></returns>
    public static bool IsClassImplementsInterface(Type class_type, Type interface_type)
    {
      if (class_type != null && interface_type != null)
      {
        // The lookup uses only the short name, so Equals is needed to reject a different interface
        // that happens to share that name.
        var i2 = FindInterface(interface_type.Name, class_type);
        if (i2 != null)
        {
          return i2.Equals(interface_type);
        }
      }
      return false;
    }

    /// <summary>
    /// Finds a MethodInfo object by name from the Type t.
    /// </summary>
    /// <param name="name"></param>
    /// <param name="t"></param>
    /// <returns></returns>
    public static MethodInfo FindMethod(string name, Type t)
    {
      if (t != null)
      {
        try
        {
          // GetMethod(name) searches public members only and throws AmbiguousMatchException on
          // overloads, which the catch turns into null.
          var mi = t.GetMethod(name);
          // try static:
          if (mi == null)
          {
            // The fallback finds only non-public static methods; non-public instance methods are
            // never found.
            mi = t.GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic);
          }
          return mi;
        }
        catch { } // not found
      }
      return null;
    }

    /// <summary>
    /// Finds a MethodInfo object by name from the MethodInfo list.
    /// </summary>
    /// <param name="name"></param>
    /// <param name="mi_list"></param>
    /// <returns></returns>
    public static MethodInfo FindMethod(string name, MethodInfo[] mi_list)
    {
      if (mi_list != null)
      {
        // The first method with that name is returned, so with overloads the result depends on the
        // array order.
        foreach (var mi in mi_list)
        {
          if (mi != null && mi.Name == name)
          {
            return mi;
          }
        }
      }
      return null;
    }

    /// <summary>
    /// Invokes a static method of a class.
    /// </summary>
    /// <param name="name"></param>
    /// <param name="parameters"></param>
    /// <param name="static_class_type"></param>
    /// <returns></returns>
    public static object InvokeStaticMethod(string name, object[] parameters, Type static_class_type)
    {
      MethodInfo mi = null;

      // A null type and an unknown name both end in the same "Unknown function." exception.
      if (static_class_type != null)
      {
        mi = FindMethod(name, static_class_type);
      }

      if (mi != null)
      {
        // A null target works only for static methods, and exceptions thrown inside the method
        // come out wrapped in TargetInvocationException.
        return mi.Invoke(null, parameters);
      }

      // else
      throw new Exception("Unknown function.");
    }

    /// <summary>
    /// Invokes a method of an object by name.
    /// </summary>
    /// <param name="name"></param>
    /// <param name="parameters"></param>
    /// <param name="instance"></param>
    /// <param name="override_instance_type"></param>
    /// <returns></returns>
    public static object InvokeMethod(string name, object[] parameters, object instance, Type override_instance_type = null)
    {
      MethodInfo mi = null;

      // override_instance_type lets the lookup use a base or declared type, while the call still
      // goes to instance.
      if (override_instance_type == null)
      {
        if (instance != null)
        {
          mi = FindMethod(name, instance.GetType());
        }
      }
      else
      {
        mi = FindMethod(name, override_instance_type);
      }

      // Unlike the Find methods, this throws when nothing is found instead of returning null.
      if (mi != null)
      {
        return mi.Invoke(instance, parameters);
      }

      // else
      throw new Exception("Unknown function.");
    }

    /// <summary>
    /// Tries to get all FieldInfo objects from the Type t, if the search_for_type is:
    /// NULL all Field will be collected, else
    /// search for the specific type only.
    /// </summary>
    /// <param name="t"></param>
    /// <param name="search_for_type"></param>
    /// <param name="bindingAttr"></param>
    /// <returns></returns>
    public static FieldInfo[] CollectValues(Type t, Type search_for_type, BindingFlags bindingAttr = BindingFlags.Default)
    {
      // Returns null, not an empty array, when no field matches, so callers must check for null.
      if (t != null)
      {
        try
        {
          // With BindingFlags.Default GetFields returns nothing, so a caller who leaves the
          // default gets null; pass Instance or Static together with Public or NonPublic.
          var fis = t.GetFields(bindingAttr);
          var fi = new List<FieldInfo>();

          if (fis != null)
          {
            foreach (var i in fis)
            {
              if (i != null)
              {
                if (search_for_type != null)
                {
                  // The field type must be the same type exactly; a derived or implementing field
                  // type does not match.
                  if (i.FieldType == search_for_type)
                  {
                    fi.Add(i);
                  }
                }
                else
                {
                  fi.Add(i);
                }
              }
            }
          }

          // An empty result becomes null, giving the same answer as when t is null.
          if (fi.Count == 0)
          {
            return null;
          }
          else
          {
            return fi.ToArray();
          }
        }
        catch { } // not found
      }
      return null;
    }

    /// <summary>
    /// Tries to get a FieldInfo object by name on the Type t.
    /// </summary>
    /// <param name="name"></param>
    /// <param name="t"></param>
    /// <returns></returns>
    public static FieldInfo FindValue(string name, Type t)
    {
      if (t != null)
      {
        try
        {
          // GetField(name) finds public fields only.
          return t.GetField(name);
        }
        catch { } // not found
      }
      return null;
    }

    /// <summary>
    /// Tries to get a FieldInfo object by name on the FieldInfo list.
    /// </summary>
    /// <param name="name"></param>
    /// <param name="fi_list"></param>
    /// <returns></returns>
    public static FieldInfo FindValue(string name, FieldInfo[] fi_list)
    {
      if (fi_list != null)
      {
        foreach (var fi in fi_list)
        {
          if (fi != null && fi.Name == name)
          {
            return fi;
          }
        }
      }
      return null;
    }

    /// <summary>
    /// Gets the value of a field from a specific Type atribute.
    /// </summary>
    /// <param name="name"></param>
    /// <param name="instance"></param>
    /// <param name="override_instance_type"></param>
    /// <returns></returns>
    public static object GetValue(string name, object instance, Type override_instance_type = null)
    {
      FieldInfo fi = null;

      if (override_instance_type == null)
      {
        if (instance != null)
        {
          fi = FindValue(name, instance.GetType());
        }
      }
      else
      {
        fi = FindValue(name, override_instance_type);
      }

      if (fi != null)
      {
        // A null instance reads a static field; an instance field with a null instance throws
        // here.
        return fi.GetValue(instance);
      }

      // else
      throw new Exception("Unknown field.");
    }

    /// <summary>
    /// Gets the value of a field from a specific Type atribute.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="name"></param>
    /// <param name="instance"></param>
    /// <param name="override_instance_type"></param>
    /// <returns></returns>
    public static T GetValue<T>(string name, object instance, Type override_instance_type = null)
    {
      var v = GetValue(name, instance, override_instance_type);

      // A failed cast, including a null read for a value-type T, gives default(T), so 0 or false
      // can't be told apart from a real value.
      try
      {
        // Unboxing needs the exact type: a boxed int field read as long fails and gives
        // default(T).
        return (T)v;
      }
      catch
      {
        return default(T);
      }
    }

    /// <summary>
    /// Sets the value of a field from a specific Type atribute.
    /// </summary>
    /// <param name="name"></param>
    /// <param name="value"></param>
    /// <param name="instance"></param>
    /// <param name="override_instance_type"></param>
    /// <returns></returns>
    public static bool SetValue(string name, object value, object instance, Type override_instance_type = null)
    {
      FieldInfo fi = null;

      if (override_instance_type == null)
      {
        if (instance != null)
        {
          fi = FindValue(name, instance.GetType());
        }
      }
      else
      {
        fi = FindValue(name, override_instance_type);
      }

      if (fi != null)
      {
        try
        {
          // SetValue throws on a type mismatch or a readonly constant; that becomes false, but an
          // unknown field also gives false, unlike GetValue, which throws.
          fi.SetValue(instance, value);
          return true;
        }
        catch { } // false value type
      }
      return false;
    }

    /// <summary>
    /// Tries to get all PropertyInfo objects from the Type t, if the search_for_type is:
    /// NULL all properties will be collected, else
    /// search for the specific property type only.
    /// </summary>
    /// <param name="t"></param>
    /// <param name="search_for_type"></param>
    /// <param name="bindingAttr"></param>
    /// <returns></returns>
    public static PropertyInfo[] CollectProperties(Type t, Type search_for_type, BindingFlags bindingAttr = BindingFlags.Default)
    {
      // Same rules as CollectValues: BindingFlags.Default yields nothing, and an empty result
      // becomes null.
      if (t != null)
      {
        try
        {
          var pis = t.GetProperties(bindingAttr);
          var pi = new List<PropertyInfo>();

          if (pis != null)
          {
            foreach (var i in pis)
            {
              if (i != null)
              {
                if (search_for_type != null)
                {
                  if (i.PropertyType == search_for_type)
                  {
                    pi.Add(i);
                  }
                }
                else
                {
                  pi.Add(i);
                }
              }
            }
          }

          if (pi.Count == 0)
          {
            return null;
          }
          else
          {
            return pi.ToArray();
          }
        }
        catch { } // not found
      }
      return null;
    }

    /// <summary>
    /// Tries to get a PropertyInfo object by name on the Type t.
    /// </summary>
    /// <param name="name"></param>
    /// <param name="t"></param>
    /// <returns></returns>
    public static PropertyInfo FindProperty(string name, Type t)
    {
      if (t != null)
      {
        try
        {
          // GetProperty(name) throws AmbiguousMatchException when the name fits more than one
          // property, such as an indexer overload; the catch turns that into null.
          return t.GetProperty(name);
        }
        catch { } // not found
      }
      return null;
    }

    /// <summary>
    /// Tries to get a PropertyInfo object by name on the PropertyInfo list.
    /// </summary>
    /// <param name="name"></param>
    /// <param name="pi_list"></param>
    /// <returns></returns>
    public static PropertyInfo FindProperty(string name, PropertyInfo[] pi_list)
    {
      if (pi_list != null)
      {
        foreach (var pi in pi_list)
        {
          if (pi != null && pi.Name == name)
          {
            return pi;
          }
        }
      }
      return null;
    }

    /// <summary>
    /// Gets the value of a property from a specific Type atribute.
    /// </summary>
    /// <param name="name"></param>
    /// <param name="instance"></param>
    /// <param name="override_instance_type"></param>
    /// <returns></returns>
    public static object GetProperty(string name, object instance, Type override_instance_type = null)
    {
      PropertyInfo pi = null;

      if (override_instance_type == null)
      {
        if (instance != null)
        {
          pi = FindProperty(name, instance.GetType());
        }
      }
      else
      {
        pi = FindProperty(name, override_instance_type);
      }

      if (pi != null)
      {
        if (pi.CanRead)
        {
          // Indexed properties are not supported, since no index arguments are passed.
          return pi.GetValue(instance, null);
        }
        else
        {
          throw new Exception("Property is not readable.");
        }
      }

      // else
      throw new Exception("Unknown property.");
    }

    /// <summary>
    /// Gets the value of a property from a specific Type atribute.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="name"></param>
    /// <param name="instance"></param>
    /// <param name="override_instance_type"></param>
    /// <returns></returns>
    public static T GetProperty<T>(string name, object instance, Type override_instance_type = null)
    {
      var p = GetProperty(name, instance, override_instance_type);

      try
      {
        // A failed cast gives default(T) instead of throwing, the same as GetValue<T>.
        return (T)p;
      }
      catch
      {
        return default(T);
      }
    }

    /// <summary>
    /// Sets the value of a property from a specific Type atribute.
    /// </summary>
    /// <param name="name"></param>
    /// <param name="value"></param>
    /// <param name="instance"></param>
    /// <param name="override_instance_type"></param>
    /// <returns></returns>
    public static bool SetProperty(string name, object value, object instance, Type override_instance_type = null)
    {
      PropertyInfo pi = null;

      if (override_instance_type == null)
      {
        if (instance != null)
        {
          pi = FindProperty(name, instance.GetType());
        }
      }
      else
      {
        pi = FindProperty(name, override_instance_type);
      }

      if (pi != null)
      {
        try
        {
          // A property without a setter gives false, while GetProperty throws when there is no
          // getter.
          if (pi.CanWrite)
          {
            pi.SetValue(instance, value, null);
            return true;
          }
        }
        catch { } // false value type
      }
      return false;
    }

    /// <summary>
    /// Gets any attributes assigned to a property.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="pi"></param>
    /// <returns></returns>
    public static T[] GetPropertyAttributes<T>(PropertyInfo pi) where T : Attribute
    {
      if (pi != null)
      {
        // inherit is false, so attributes declared on an overridden base property are not seen.
        var attributes = pi.GetCustomAttributes(typeof(T), false);
        if (attributes != null)
        {
          // GetCustomAttributes(Type, bool) returns an array of the requested attribute type, so
          // this cast holds; no match gives an empty array, not null.
          return (T[])attributes;
        }
      }
      return null;
    }

    /// <summary>
    /// Gets a DisplayName assigned to a property.
    /// </summary>
    /// <param name="pi"></param>
    /// <returns></returns>
    public static string GetPropertyDisplayName(PropertyInfo pi)
    {
      var DisplayNameAttributes = GetPropertyAttributes<System.ComponentModel.DisplayNameAttribute>(pi);
      if (DisplayNameAttributes != null && DisplayNameAttributes.Length > 0)
      {
        return DisplayNameAttributes[0].DisplayName;
      }
      else
      {
        // No DisplayName gives an empty string, never null.
        return "";
      }
    }

    /// <summary>
    /// Tries to get a EventInfo object by name on the Type t.
    /// </summary>
    /// <param name="name"></param>
    /// <param name="t"></param>
    /// <returns></returns>
    public static EventInfo FindEvent(string name, Type t)
    {
      if (t != null)
      {
        try
        {
          return t.GetEvent(name);
        }
        catch { } // not found
      }
      return null;
    }

    /// <summary>
    /// Tries to get a EventInfo object by name on the EventInfo list.
    /// </summary>
    /// <param name="name"></param>
    /// <param name="ei_list"></param>
    /// <returns></returns>
    public static EventInfo FindEvent(string name, EventInfo[] ei_list)
    {
      if (ei_list != null)
      {
        foreach (var ei in ei_list)
        {
          if (ei != null && ei.Name == name)
          {
            return ei;
          }
        }
      }
      return null;
    }

    /// <summary>
    /// Prepare a dynamic created function matching a delegate type:
    /// name = Function Name
    /// delegate_type = delegate whose return type and parameters are used
    /// owner = Type the dynamic method is associated with
    /// </summary>
    /// <param name="name"></param>
    /// <param name="delegate_type"></param>
    /// <param name="owner"></param>
    /// <returns></returns>
    public static DynamicMethod GetDynamicMethod(string name, Type delegate_type, Type owner)
    {
      // The parameter and return types come from the delegate's Invoke signature, so the emitted
      // method can later be bound with CreateDelegate(delegate_type).
      return new DynamicMethod(name, GetDelegateReturnTypes(delegate_type), GetDelegateParameterTypes(delegate_type), owner);
    }

    /// <summary>
    /// Helper functions get a list of parameter types from a delegate type.
    /// </summary>
    /// <param name="delgate_type"></param>
    /// <returns></returns>
    public static Type[] GetDelegateParameterTypes(Type delgate_type)
    {
      // Every delegate type derives directly from MulticastDelegate, so this rejects non-delegates
      // and MulticastDelegate itself; a null argument throws NullReferenceException here.
      if (delgate_type.BaseType != typeof(MulticastDelegate))
        throw new ApplicationException("Not a delegate.");

      MethodInfo mi = delgate_type.GetMethod("Invoke");
      if (mi == null)
        throw new ApplicationException("Not a delegate.");

      ParameterInfo[] pi = mi.GetParameters();
      Type[] ptypes = new Type[pi.Length];

      for (int i = 0; i < pi.Length; i++)
        ptypes[i] = pi[i].ParameterType;

      return ptypes;
    }

    /// <summary>
    /// Helper functions get the return type from a delegate type.
    /// </summary>
    /// <param name="delgate_type"></param>
    /// <returns></returns>
    public static Type GetDelegateReturnTypes(Type delgate_type)
    {
      if (delgate_type.BaseType != typeof(MulticastDelegate))
        throw new ApplicationException("Not a delegate.");

      MethodInfo mi = delgate_type.GetMethod("Invoke");
      if (mi == null)
        throw new ApplicationException("Not a delegate.");

      return mi.ReturnType;
    }

    /// <summary>
    /// Adds a handler to the named event.
    /// </summary>
    /// <param name="name"></param>
    /// <param name="value"></param>
    /// <param name="instance"></param>
    /// <param name="override_instance_type"></param>
    /// <returns></returns>
    public static bool AddEvent(string name, Delegate value, object instance, Type override_instance_type = null)
    {
      EventInfo ei = null;

      if (override_instance_type == null)
      {
        if (instance != null)
        {
          ei = FindEvent(name, instance.GetType());
        }
      }
      else
      {
        ei = FindEvent(name, override_instance_type);
      }

      if (ei != null)
      {
        try
        {
          // A null instance works only for static events; an exception thrown by the add accessor
          // becomes false.
          ei.AddEventHandler(instance, value);
          return true;
        }
        catch { } // false value type
      }
      return false;
    }

    /// <summary>
    /// Removes a handler from the named event.
    /// </summary>
    /// <param name="name"></param>
    /// <param name="value"></param>
    /// <param name="instance"></param>
    /// <param name="override_instance_type"></param>
    /// <returns></returns>
    public static bool RemoveEvent(string name, Delegate value, object instance, Type override_instance_type = null)
    {
      EventInfo ei = null;

      if (override_instance_type == null)
      {
        if (instance != null)
        {
          ei = FindEvent(name, instance.GetType());
        }
      }
      else
      {
        ei = FindEvent(name, override_instance_type);
      }

      if (ei != null)
      {
        try
        {
          // Removing a handler that was never added usually does not throw, so true does not prove
          // anything was removed.
          ei.RemoveEventHandler(instance, value);
          return true;
        }
        catch { } // false value type
      }
      return false;
    }



    /// <summary>
    /// Creates a new instace of a Type by its default construtor.
    /// </summary>
    /// <param name="t"></param>
    /// <returns></returns>
    public static object CreateInstance(Type t)
    {
      // Any failure, such as no parameterless constructor or an abstract type, gives null.
      if (t != null)
        try
        {
          return Activator.CreateInstance(t);
        }
        catch { }
      return null;
    }



    /// <summary>
    /// Creates a new instace of a Type by a construtor with parameters.
    /// </summary>
    /// <param name="t"></param>
    /// <returns></returns>
    public static object CreateInstance(Type t, params object[] args)
    {
      if (t != null)
        try
        {
          // The constructor is chosen from the runtime types of args, and a null inside args can
          // make the match ambiguous, which gives null.
          return Activator.CreateInstance(t, args);
        }
        catch { }
      return null;
    }
  }
}
