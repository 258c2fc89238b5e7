/*
 * Attribute types that only carry strings. HttpAttribute and its Get, Post, Put and Delete
 * subclasses tag a class or method with a URL template. Query, Body and Path tag a field with a
 * key or placeholder name.
 */
using System;
using UnityEngine;
using LitJson;

namespace GameNetClient
{
    [AttributeUsage (AttributeTargets.Method | AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public class HttpAttribute : Attribute{
        /// <summary>
        /// Only the verb subclasses' constructors assign it. The parameterless base constructor
        /// leaves it null.
        /// </summary>
        internal string url;
        public HttpAttribute(){}
    }

    public class Get : HttpAttribute{
        public Get(string url){
            this.url = url;
        }
    }
    public class Post : HttpAttribute{
        public Post(string url){
            this.url = url;
        }
    }
    public class Put : HttpAttribute{
        public Put(string url){
            this.url = url;
        }   
    }
    public class Delete : HttpAttribute{
        public Delete(string url){
            this.url = url;
        }    
    }

    [AttributeUsage (AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
    public class Query:Attribute
    {
        public string realKey ;
        public Query(string realKey)
        {
            this.realKey =  realKey;
        }
    }
    [AttributeUsage (AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
    public class Body:Attribute
    {
        public string realKey;
        public Body(string realKey)
        {
            this.realKey=realKey;
        }
    }
    [AttributeUsage (AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
    public class Path:Attribute
    {
        /// <summary>
        /// Holds a placeholder name from the URL template. For example, Path("version") on
        /// SendRequest pairs with "{version}" in its Post URL.
        /// </summary>
        public string arg;
        public Path(string path)
        {
            arg = path;
        }
    }

}
