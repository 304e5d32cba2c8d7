/*
 * Wires settings values to driver callbacks and reads wrapped XML elements. Each register method
 * subscribes a handler and adds a matching unsubscribe action to the caller's list, so invoking
 * every action in that list later detaches all the handlers. A null value registers nothing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using System.Xml;
using Telvanex.Shared.Units;

namespace Telvanex.Shared;

public static class SettingsHelper
{
        public static void RegisterSyncHandler<T>(this QuantifiedValueT<T> value, Action<T> syncHandler, IList<Action> unregisterActions) where T : struct, IComparable<T>
        {
            if (value == null)
                return;
            value.SynchRequired += syncHandler;
            Action unregisterAction = () => value.SynchRequired -= syncHandler;
            unregisterActions.Add(unregisterAction);
        }

        /// <summary>
        /// Forwards only changes named "SelectedValue"; other property notifications are ignored.
        /// </summary>
        public static void TryRegister<T>(QuantifiedSelection<T> value, Action<T> driverPropertySetter, IList<Action> unregisterActions) where T : class, IEquatable<T>, IComparable<T>
        {
            if (value == null)
                return;
            PropertyChangedEventHandler propertyChangedHandler = (s, e) =>
            {
                if (e.PropertyName == "SelectedValue")
                    driverPropertySetter(value.SelectedValue);
            };
            value.PropertyChanged += propertyChangedHandler;
            Action unregisterAction = () => value.PropertyChanged -= propertyChangedHandler;
            unregisterActions.Add(unregisterAction);
        }

        public static void RegisterSyncHandler<E>(this QuantifiedEnumNames<E> value, Action<E> syncHandler, IList<Action> unregisterActions) where E : struct
        {
            if (value == null)
                return;
            // The event supplies the enum member's name as text. Enum.Parse turns it back into E
            // and throws when the name is not a member.
            Action<string> handlerWrapper = qvString =>
            {
                var enumValue = (E)Enum.Parse(typeof(E), qvString);
                syncHandler(enumValue);
            };
            value.SynchRequired += handlerWrapper;
            Action unregisterAction = () => value.SynchRequired -= handlerWrapper;
            unregisterActions.Add(unregisterAction);
        }

        /// <summary>
        /// Expects the reader on a wrapper element. It notes the element name, reads once past the
        /// start tag, lets the mapped handler consume the content, then reads once more for the end
        /// tag. Names with no handler get no processing.
        /// </summary>
        public static void TryRead(Dictionary<string, Action<XmlReader>> map, XmlReader reader)
        {
            [DoesNotReturn]
            void ThrowEnd()
            {
                throw new SerializationException("Unexpected end of stream detected when trying to consuming wrapper end tag");
            }

            // read wrapper start tag
            var wrapperName = reader.Name;
            if (!reader.Read()) 
                throw new SerializationException("Unexpected end of stream detected when trying to consuming wrapper start tag");
            
            if (map.TryGetValue(wrapperName, out var process))
                process(reader);
            
            if (!reader.Read()) 
                ThrowEnd();
            
        }
    }
