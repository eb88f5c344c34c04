using System;
using System.Collections;
using System.Collections.Generic;
using Drasania.Net;

public static class DictionaryExtensions
{
    /// <summary>
    /// Throws BadResponseException if the key is missing, is null, or holds a value that is not T
    /// and cannot be converted.
    /// </summary>
    public static T GetRequiredValue<T>( this IDictionary<string, object> dictionary, string key )
    {
        object item = null;

        if( dictionary.TryGetValue( key, out item ) )
        {
            // Checking for null
            if( item == null )
                throw new BadResponseException( "Key '" + key + "' is not allowed to be null", key );

            // Checking for type
            if( item is T )
                return (T)item;

            // Special number conversion
            if( item is long || item is double )
            {
                if( typeof( T ) == typeof( float ) )
                    return (T)(object)Convert.ToSingle( item );

                if ( typeof( T ) == typeof( double ) )
                    return (T)(object)Convert.ToDouble( item );
            }

            // Something wrong with the type that we expected, throw a exception
            string typeName = item.GetType().Name;
            throw new BadResponseException( "Expected '" + typeof( T ) + "' in '" + key + "' , was '" + typeName + "' in the response", key );
        }
        else
            throw new BadResponseException( "Key '" + key + "' is required in the response", key );
    }

    /// <summary>
    /// Missing or null values give defaultValue, but a value of the wrong type still throws.
    /// </summary>
    public static T? GetValue<T>( this IDictionary<string, object> dictionary, string key, T? defaultValue = null ) where T : struct
    {
        object item = null;

        if( dictionary.TryGetValue( key, out item ) )
        {
            // Checking for null
            if( item == null )
                return defaultValue;
            
            // Checking for type
            if( item is T )
                return (T)item;
            
            // Special number conversion
            if( item is long || item is double )
            {
                if( typeof( T ) == typeof( float ) )
                    return (T)(object)Convert.ToSingle( item );
                
                if( typeof( T ) == typeof( double ) )
                    return (T)(object)Convert.ToDouble( item );
            }
            
            // Something wrong with the type that we expected, throw a exception

            string typeName = item.GetType().Name;
            throw new BadResponseException( "Expected '" + typeof( T ) + "' in '" + key + "' , was '" + typeName + "' in the response", key );
        }
        else
            return defaultValue;
    }

    /// <summary>
    /// Reference types: a missing or null value gives null.
    /// </summary>
    public static T GetValue<T>( this IDictionary<string, object> dictionary, string key ) where T : class
    {
        return GetValue<T>( dictionary, key, null );
    }

    public static T GetValue<T>( this IDictionary<string, object> dictionary, string key, T defaultValue )
    {
        object item = null;
        
        if( dictionary.TryGetValue( key, out item ) )
        {
            // Checking for null
            if( item == null )
                return defaultValue;
            
            // Checking for type
            if( item is T )
                return (T)item;
            
            // Special number conversion
            if( item is long || item is double )
            {
                if( typeof( T ) == typeof( float ) )
                    return (T)(object)Convert.ToSingle( item );
                
                if( typeof( T ) == typeof( double ) )
                    return (T)(object)Convert.ToDouble( item );
            }
            
            // Something wrong with the type that we expected, throw a exception
            
            string typeName = item.GetType().Name;
            throw new BadResponseException( "Expected '" + typeof( T ) + "' in '" + key + "' , was '" + typeName + "' in the response", key );
        }
        else
            return defaultValue;
    }

    public static DateTime GetValueDateTime( this IDictionary<string, object> dictionary, string key, DateTime defaultValue )
    {
        object item = null;

        if( dictionary.TryGetValue( key, out item ) )
        {
            // Checking for null
            if( item == null )
                return defaultValue;

            // Checking for type
            if( item is long )
                return new DateTime( (long)item );

            // Something wrong with the type that we expected, throw a exception

            string typeName = item.GetType().Name;
            throw new BadResponseException( "Expected 'long' in '" + key + "' , was '" + typeName + "' in the response", key );
        }
        else
            return defaultValue;
    }
}
