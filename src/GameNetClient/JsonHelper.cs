/*
 * Reads typed values out of LitJson trees and writes them back, and maps message objects to and
 * from JSON by reflection. The Read and Write helpers go through GetValue or ContainsKey, so an
 * empty key means the given node itself and a missing key yields a default, null or an empty list.
 * AutoSerialize turns an HttpMsgRequest into its HTTP method, its route and a JSON body by sorting
 * public fields on their Query, Body and Path attributes, with nested MsgBase values handed to
 * inlineAutoSerialize. AutoDeSerialize fills a response the other way through InlineDeSerialize,
 * which recurses into nested MsgBase fields.
 */
using System;
using System.Collections.Generic;
using HTTPModule;
using UnityEngine;
using LitJson;
namespace GameNetClient
{

	/// <summary>
	/// Json工具类
	/// </summary>
	public class JsonHelper
	{

		/// <summary>
		/// An empty key returns the node itself, which is how the array readers address a root
		/// array; otherwise a null node or an absent key gives null instead of throwing.
		/// </summary>
		public static JsonData GetValue(JsonData json, string strKey)
		{
			if (strKey == "")
				return json;
			if (json == null || !json.ContainsKey(strKey))
				return null;
			return json[strKey];
		}

		public static JsonData ReadJsonData(JsonData json, string strKey, JsonData Default = null)
		{
			// A missing key falls back to Default, and a non-string value is returned as it is.
			JsonData jd = GetValue(json, strKey);
			if (jd == null)
				return Default;
			// A value stored as a string is taken as embedded JSON: CR and LF characters are
			// stripped and the text is parsed again, so a string holding {"a":1} comes back as an
			// object with member a.
			if (jd.IsString)
			{
				string str = jd.AsString;
				str = str.Replace("\n", "");
				str = str.Replace("\r", "");
				jd = JsonMapper.ToObject(str);
				return jd;
			}
			return jd;
		}

		public static Vector3 ReadVector3(JsonData json, string strKey, Vector3 Default = default(Vector3))
		{
			// Only a missing key falls back to Default; a present node must carry x, y and z
			// members.
			JsonData jd = GetValue(json, strKey);
			if (jd == null)
				return Default;
			return new Vector3(jd["x"].AsFloat, jd["y"].AsFloat, jd["z"].AsFloat);
		}

		//Nullable 和 基础类型 读取
		public static T? ReadNullableBaseType<T>(JsonData json, string strKey) where T : struct
		{
			// Dispatches on T, so a missing key and a T outside the listed number and bool types
			// both give null and look the same to the caller. byte is read through AsInt and ulong
			// through AsLong, and Convert.ChangeType then converts to T.
			JsonData jd = GetValue(json, strKey);
			if (jd == null)
			{
				return null;
			}
			else if (typeof(T) == typeof(int))
			{
				return (T?)Convert.ChangeType(jd.AsInt, typeof(T));
			}
			else if (typeof(T) == typeof(uint))
			{
				return (T?)Convert.ChangeType(jd.AsUint, typeof(T));
			}
			else if (typeof(T) == typeof(bool))
			{
				return (T?)Convert.ChangeType(jd.AsBool, typeof(T));
			}
			else if (typeof(T) == typeof(double))
			{
				return (T?)Convert.ChangeType(jd.AsDouble, typeof(T));
			}
			else if (typeof(T) == typeof(float))
			{
				return (T?)Convert.ChangeType(jd.AsFloat, typeof(T));
			}
			else if (typeof(T) == typeof(long))
			{
				return (T?)Convert.ChangeType(jd.AsLong, typeof(T));
			}
			else if (typeof(T) == typeof(byte))
			{
				return (T?)Convert.ChangeType(jd.AsInt, typeof(T));
			}
			else if (typeof(T) == typeof(ulong))
			{
				return (T?)Convert.ChangeType(jd.AsLong, typeof(T));
			}
			else
			{
				return null;
			}
		}

		//Nullable 和 基础类型 读取
		public static T ReadBaseType<T>(JsonData json, string strKey, T defaultValue)
		{
			// Same dispatch as the nullable reader plus string; both a missing key and an unlisted
			// T return defaultValue.
			JsonData jd = GetValue(json, strKey);
			if (jd == null)
			{
				return defaultValue;
			}
			else if (typeof(T) == typeof(int))
			{
				return (T)Convert.ChangeType(jd.AsInt, typeof(T));
			}
			else if (typeof(T) == typeof(uint))
			{
				return (T)Convert.ChangeType(jd.AsUint, typeof(T));
			}
			else if (typeof(T) == typeof(string))
			{
				return (T)Convert.ChangeType(jd.AsString, typeof(T));
			}
			else if (typeof(T) == typeof(bool))
			{
				return (T)Convert.ChangeType(jd.AsBool, typeof(T));
			}
			else if (typeof(T) == typeof(double))
			{
				return (T)Convert.ChangeType(jd.AsDouble, typeof(T));
			}
			else if (typeof(T) == typeof(float))
			{
				return (T)Convert.ChangeType(jd.AsFloat, typeof(T));
			}
			else if (typeof(T) == typeof(long))
			{
				return (T)Convert.ChangeType(jd.AsLong, typeof(T));
			}
			else if (typeof(T) == typeof(byte))
			{
				return (T)Convert.ChangeType(jd.AsInt, typeof(T));
			}
			else if (typeof(T) == typeof(ulong))
			{
				return (T)Convert.ChangeType(jd.AsLong, typeof(T));
			}
			else
			{
				return defaultValue;
			}
		}

		//Nullable 和 基础类型 读取
		public static T ReadBaseType<T>(JsonData json, string strKey)
		{
			// Like the overload with a default, but falls back to default(T), which is null for
			// string and zero or false for value types.
			JsonData jd = GetValue(json, strKey);
			if (jd == null)
			{
				return default(T);
			}
			else if (typeof(T) == typeof(int))
			{
				return (T)Convert.ChangeType(jd.AsInt, typeof(T));
			}
			else if (typeof(T) == typeof(uint))
			{
				return (T)Convert.ChangeType(jd.AsUint, typeof(T));
			}
			else if (typeof(T) == typeof(string))
			{
				return (T)Convert.ChangeType(jd.AsString, typeof(T));
			}
			else if (typeof(T) == typeof(bool))
			{
				return (T)Convert.ChangeType(jd.AsBool, typeof(T));
			}
			else if (typeof(T) == typeof(double))
			{
				return (T)Convert.ChangeType(jd.AsDouble, typeof(T));
			}
			else if (typeof(T) == typeof(float))
			{
				return (T)Convert.ChangeType(jd.AsFloat, typeof(T));
			}
			else if (typeof(T) == typeof(long))
			{
				return (T)Convert.ChangeType(jd.AsLong, typeof(T));
			}
			else if (typeof(T) == typeof(byte))
			{
				return (T)Convert.ChangeType(jd.AsInt, typeof(T));
			}
			else if (typeof(T) == typeof(ulong))
			{
				return (T)Convert.ChangeType(jd.AsLong, typeof(T));
			}
			else
			{
				return default(T);
			}
		}

		//类型 读取
		public static T ReadClass<T>(JsonData json, string strKey) where T : MsgBase, new()
		{
			// A missing key gives null; otherwise a new T fills itself through its own
			// DeSerialize.
			JsonData jd = GetValue(json, strKey);
			if (jd == null)
				return default(T);
			T data = new T();
			data.DeSerialize(jd);
			return data;
		}

		public static List<Vector3> ReadArrayVector3(JsonData json, string strKey = "")
		{
			// Null or empty input yields an empty list, while a node that is not an array, or that
			// lacks strKey, logs an error and returns null, so callers must handle both results.
			List<Vector3> rt = new List<Vector3>();
			if (json == null || JsonData.IsNullOrEmpty(json))
				return rt;

			JsonData jd = null;
			if (strKey == "")
			{
				if (!json.IsArray)
				{
					Debug.LogError("不是List类型的Json格式");
					return null;
				}
				jd = json;
			}
			else
			{
				if (!json.ContainsKey(strKey) || !json[strKey].IsArray)
				{
					Debug.LogError("不是List类型的Json格式");
					return null;
				}
				jd = json[strKey];
			}

			foreach (JsonData data in jd)
			{
				Vector3 tmp = new Vector3(data["x"].AsFloat, data["y"].AsFloat, data["z"].AsFloat);
				rt.Add(tmp);
			}
			return rt;
		}

		public static List<T> ReadArrayBaseType<T>(JsonData json, string strKey = "")
		{
			// Follows the same empty-list and null rules as ReadArrayVector3.
			List<T> rt = new List<T>();
			if (json == null || JsonData.IsNullOrEmpty(json))
				return rt;

			JsonData jd = null;
			if (strKey == "")
			{
				if (!json.IsArray)
				{
					Debug.LogError("不是List类型的Json格式");
					return null;
				}
				jd = json;
			}
			else
			{
				if (!json.ContainsKey(strKey) || !json[strKey].IsArray)
				{
					Debug.LogError("不是List类型的Json格式");
					return null;
				}
				jd = json[strKey];
			}

			// Each element goes through the ReadBaseType dispatch; an unlisted T adds default(T)
			// instead of skipping, so the result has one entry per JSON element.
			foreach (JsonData data in jd)
			{
				T tmp;
				if (typeof(T) == typeof(int))
				{
					tmp = (T)Convert.ChangeType(data.AsInt, typeof(T));
				}
				else if (typeof(T) == typeof(uint))
				{
					tmp = (T)Convert.ChangeType(data.AsUint, typeof(T));
				}
				else if (typeof(T) == typeof(string))
				{
					tmp = (T)Convert.ChangeType(data.AsString, typeof(T));
				}
				else if (typeof(T) == typeof(bool))
				{
					tmp = (T)Convert.ChangeType(data.AsBool, typeof(T));
				}
				else if (typeof(T) == typeof(double))
				{
					tmp = (T)Convert.ChangeType(data.AsDouble, typeof(T));
				}
				else if (typeof(T) == typeof(float))
				{
					tmp = (T)Convert.ChangeType(data.AsFloat, typeof(T));
				}
				else if (typeof(T) == typeof(long))
				{
					tmp = (T)Convert.ChangeType(data.AsLong, typeof(T));
				}
				else if (typeof(T) == typeof(byte))
				{
					tmp = (T)Convert.ChangeType(data.AsInt, typeof(T));
				}
				else if (typeof(T) == typeof(ulong))
				{
					tmp = (T)Convert.ChangeType(data.AsLong, typeof(T));
				}
				else
				{
					tmp = default(T);
				}
				rt.Add(tmp);
			}
			return rt;
		}

		//数组 读取
		public static List<T> ReadArrayClass<T>(JsonData json, string strKey = "") where T : MsgBase, new()
		{
			// Unlike the other array readers, a node that is not an array or a missing key gives
			// an empty list instead of null and logs nothing.
			List<T> list = new List<T>();
			if (json == null || JsonData.IsNullOrEmpty(json))
				return list;

			//集合为List的时候
			if (strKey == "")
			{
				if (json.IsArray)
				{
					foreach (JsonData j in json)
					{
						T data = new T();
						data.DeSerialize(j);
						list.Add(data);
					}
				}
			}
			else
			{
				if (!json.ContainsKey(strKey))
					return list;
				if (json[strKey].IsArray)
				foreach (JsonData j in json[strKey])
				{
					T data = new T();
					data.DeSerialize(j);
					list.Add(data);
				}
			}
			return list;
		}

		//类型 写入
		public static void WriteJsonData(JsonData json, string strKey, JsonData data)
		{
			// Overwrites an existing member or adds a new one, so two writes to the same key leave
			// only the last value.
			if (json.ContainsKey(strKey))
			{
				json[strKey] = data;
			}
			else
				json.Add(strKey, data);
		}

		public static void WriteVector3(JsonData json, string strKey, Vector3 value)
		{
			// Components are stored as double members x, y and z, the shape ReadVector3 reads
			// back.
			JsonData jd = new JsonData();
			jd.Add("x", (double)value.x);
			jd.Add("y", (double)value.y);
			jd.Add("z", (double)value.z);
			if (json.ContainsKey(strKey))
			{
				json[strKey] = jd;
			}
			else
				json.Add(strKey, jd);
		}

		//Nullable和对象 写入
		public static void WriteBaseType(JsonData json, string strKey, object value)
		{
			// A null value leaves the key untouched, so writing null never clears an earlier
			// value.
			if (value == null)
			{
				return;
			}
			else
			{
				if (!json.ContainsKey(strKey))
				{
					// The placeholder node only creates the member; the branches below replace it
					// with the converted value.
					json.Add(strKey, new JsonData());
				}
				// Unsigned and float values go through their string form into long and double.
				// For example, a ulong above long.MaxValue overflows long.Parse and throws.
				if (value is ulong)
				{
					json[strKey] = long.Parse(value.ToString());
				}
				else if (value is uint)
				{
					json[strKey] = long.Parse(value.ToString());
				}
				else if (value is float)
				{
					json[strKey] = double.Parse(value.ToString());
				}
				else
				{
					json[strKey] = new JsonData(value);
				}
			}
		}

		//类型 写入
		public static void WriteClass<T>(JsonData json, string strKey, T value) where T : MsgBase, new()
		{
			// A null value leaves the key as it was; otherwise the member is reset to a new node
			// before the value serializes into it, so members from an earlier write do not
			// survive.
			if (value == null)
			{
				return;
			}
			else
			{
				if (!json.ContainsKey(strKey))
				{
					json.Add(strKey, new JsonData());
				}
				else
				{
					json[strKey] = new JsonData();
				}

				value.Serialize(json[strKey]);
			}
		}

		public static void WriteArrayVector3(JsonData json, string strKey, List<Vector3> value)
		{
			// A null or empty list writes nothing.
			if (value == null || value.Count == 0)
				return;

			// An existing member is not reset here, so each call appends its points after whatever
			// array is already under the key.
			if (!json.ContainsKey(strKey))
			{
				json.Add(strKey, new JsonData());
			}

			int length = value.Count;
			for (int i = 0; i < length; i++)
			{
				Vector3 tmp = value[i];
				JsonData jd = new JsonData();
				jd.Add("x", (double)tmp.x);
				jd.Add("y", (double)tmp.y);
				jd.Add("z", (double)tmp.z);
				json[strKey].Add(jd);
			}
		}

		public static void WriteArrayBaseType<T>(JsonData json, string strKey, List<T> value)
		{
			if (value == null || value.Count == 0)
				return;

			// The member is replaced by a new node, so repeated writes do not accumulate; ulong,
			// uint and float elements take the same string conversion as WriteBaseType.
			json[strKey] = new JsonData();
			int length = value.Count;
			for (int i = 0; i < length; i++)
			{
				T tmp = value[i];
				if (tmp is ulong)
				{
					json[strKey].Add(long.Parse(tmp.ToString()));
				}
				else if (tmp is uint)
				{
					json[strKey].Add(long.Parse(tmp.ToString()));
				}
				else if (tmp is float)
				{
					json[strKey].Add(double.Parse(tmp.ToString()));
				}
				else
				{
					json[strKey].Add(new JsonData(tmp));
				}
			}
		}

		//数组 写入
		public static void WriteArrayClass<T>(JsonData json, string strKey, List<T> value) where T : MsgBase, new()
		{
			if (value == null || value.Count == 0)
				return;

			json[strKey] = new JsonData();
			int length = value.Count;
			for (int i = 0; i < length; i++)
			{
				T tmp = value[i];
				// Null elements are skipped, so the written array can be shorter than the list.
				if (tmp != null)
				{
					JsonData temp = new JsonData();
					tmp.Serialize(temp);
					json[strKey].Add(temp);
				}
			}
		}

		//======================================================
		//行内类型的自动序列化
		internal static void inlineAutoSerialize(JsonData json,MsgBase request)
		{
			// Only public instance fields declared on the message's own type are visited, so
			// inherited fields are not written.
			var fs = request.GetType().GetFields(System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
			int count = fs.Length;
			for (int i = 0; i < count; i++)
			{
				var f = fs[i];
				if (f.MemberType == System.Reflection.MemberTypes.Field)
				{
					object[] customAttributes;
					if ((customAttributes = f.GetCustomAttributes(typeof(Body), false)).Length > 0)
					{
						Body b = customAttributes[0] as Body;
						var o = f.GetValue(request);
						// A Body field is written under its realKey as its string form, so a
						// number there becomes text; a Body field with an empty realKey is not
						// written.
						if (o != null&&!string.IsNullOrEmpty(b.realKey)) {
							json.Add(b.realKey, o.ToString());
                        }
					}
					else
					{
						var o = f.GetValue(request);
                        if (o != null)
                        {
							// A field without Body is written under its own name with its value as
							// it is.
							json.Add(f.Name, f.GetValue(request));
                        }

					}

				}
				else
				{
					continue;
				}

			}

		}

		//==========================================
		//json 自动序列化
		public static void AutoSerialize(JsonData json, HttpMsgRequest request)
		{
			//得到request是什么方法并且设置它的路由
			var requestAttributes = request.GetType().GetCustomAttributes(typeof(HttpAttribute), false);
			// The first HttpAttribute on the request type picks the method; one that is not Get,
			// Post, Put or Delete leaves request.method as it was.
			if (requestAttributes.Length > 0)
			{
				if (requestAttributes[0] is Get)
				{
					request.method = HTTPMethods.Get;
				}
				else if (requestAttributes[0] is Post)
				{
					request.method = HTTPMethods.Post;
				}
				else if (requestAttributes[0] is Put)
				{
					request.method = HTTPMethods.Put;

				}
				else if (requestAttributes[0] is Delete)
				{
					request.method = HTTPMethods.Delete;

				}
            }
            // The route starts from the attribute's url and is extended below with the query
            // string and filled path placeholders.
            var httpAttribute = requestAttributes[0] as HttpAttribute;
            request.route = httpAttribute.url;
			var fs = request.GetType().GetFields(System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
			int count = fs.Length;
			Debug.Log(count);
			// getClcDic collects query parameters and pathClcDic path placeholders while body
			// members go straight into json; both use Dictionary.Add, which throws when two fields
			// map to the same key.
			Dictionary<string, string> getClcDic = new Dictionary<string, string>();
			Dictionary<string, string> pathClcDic = new Dictionary<string, string>();
			for (int i = 0; i < count; i++)
			{
				var f = fs[i];
				if (f.MemberType == System.Reflection.MemberTypes.Field)
				{
					object[] customAttributes;
					// Attributes are tested in the order Query, Body, Path, so a field with more
					// than one is handled only by the first that matches.
					if ((customAttributes = f.GetCustomAttributes(typeof(Query), false)).Length > 0)
					{
						Query b = customAttributes[0] as Query;
						var o = f.GetValue(request);
						if (o != null && !string.IsNullOrEmpty(b.realKey))
						{
							getClcDic.Add(b.realKey, o.ToString());
						}

					}
					else if ((customAttributes = f.GetCustomAttributes(typeof(Body), false)).Length > 0)
					{
						Body b = customAttributes[0] as Body;
						var o = f.GetValue(request);
						if (o != null && !string.IsNullOrEmpty(b.realKey))
						{
							//由于可能是嵌套但是不是行内，这个时候要判断
							//1.嵌套,而且处于外部需要包装
							MsgBase baseChildrenMsg = o as MsgBase;
							// A nested message is written as an object of its own declared fields
							// through inlineAutoSerialize, under the Body realKey.
							if (baseChildrenMsg != null)
							{
								JsonData baseChildrenMsgJD = new JsonData();
								inlineAutoSerialize(baseChildrenMsgJD, baseChildrenMsg);
								json.Add(b.realKey, baseChildrenMsgJD);
							}
							else
							{
								// A generic IEnumerable is written under b.realKey too. A generic
								// that is not enumerable, such as Nullable, is not written at all.
								var generType = o.GetType();
                                
								if (generType.IsGenericType)
								{
									var genericArguments = generType.GetGenericArguments();
                                    if (Array.IndexOf(generType.GetInterfaces(), typeof(System.Collections.IEnumerable))>-1)
                                    {
                                        var baseChildrenMsgJD = new JsonData();
										json.Add(b.realKey,baseChildrenMsgJD);
										var collection = o as System.Collections.IEnumerable;
                                        // The first generic argument decides item handling:
                                        // subclasses of MsgBase each become an object through
                                        // inlineAutoSerialize, and any other item is added as it
                                        // is.
                                        if (genericArguments[0].IsSubclassOf(typeof(MsgBase)))
                                        {
                                            foreach (MsgBase item in collection)
                                            {
                                                JsonData itemJD = new JsonData();
                                                inlineAutoSerialize(itemJD, item);
                                                baseChildrenMsgJD.Add(itemJD);
                                            }
                                        }
										else
										{
											foreach (var item in collection)
											{
                                                
                                                baseChildrenMsgJD.Add(item);
											}

										}
                                    }

								}
								else
								{
									// Non-generic values such as strings and numbers are added
									// under realKey directly.
									json.Add(b.realKey, o);
								}


							}
						}
					}
					else if ((customAttributes = f.GetCustomAttributes(typeof(Path), false)).Length > 0)
					{
						Path b = customAttributes[0] as Path;
						var o = f.GetValue(request);
						// A null value or an empty arg adds nothing, so its {arg} placeholder
						// stays in the route.
						if (o != null && !string.IsNullOrEmpty(b.arg))
						{
							pathClcDic.Add(b.arg, f.GetValue(request).ToString());
						}
					}
					else
					{
						//非get请求或者put请求参数置于Body内
						if (request.method == HTTPMethods.Get)
						{
							// A field without attributes on a Get request becomes a query
							// parameter under its field name, as its string form.
							var o = f.GetValue(request);
							if (o != null)
							{
								getClcDic.Add(f.Name, o.ToString());
							}
						}
						else
						{
                            //默认也插入到json中
                            var o = f.GetValue(request);
                            // On other methods a field without attributes goes into the body under
                            // its field name, by the same nested-message and generic-list rules as
                            // a Body field.
                            if (o != null)
                            {
                                //由于可能是嵌套但是不是行内，这个时候要判断
                                //1.嵌套,而且处于外部需要包装
                                MsgBase baseChildrenMsg = o as MsgBase;
                                if (baseChildrenMsg != null)
                                {
                                    JsonData baseChildrenMsgJD = new JsonData();
                                    inlineAutoSerialize(baseChildrenMsgJD, baseChildrenMsg);
                                    json.Add(f.Name, baseChildrenMsgJD);
                                }
                                else
                                {
                                    var generType = o.GetType();

                                    if (generType.IsGenericType)
                                    {
                                        var genericArguments = generType.GetGenericArguments();
                                        if (Array.IndexOf(generType.GetInterfaces(), typeof(System.Collections.IEnumerable)) > -1)
                                        {
                                            var baseChildrenMsgJD = new JsonData();
                                            json.Add(f.Name, baseChildrenMsgJD);
                                            var collection = o as System.Collections.IEnumerable;
                                            if (genericArguments[0].IsSubclassOf(typeof(MsgBase)))
                                            {
                                                foreach (MsgBase item in collection)
                                                {
                                                    JsonData itemJD = new JsonData();
                                                    inlineAutoSerialize(itemJD, item);
                                                    baseChildrenMsgJD.Add(itemJD);
                                                }
                                            }
                                            else
                                            {
                                                foreach (var item in collection)
                                                {

                                                    baseChildrenMsgJD.Add(item);
                                                }

                                            }
                                        }

                                    }
                                    else
                                    {
                                        json.Add(f.Name, o);
                                    }


                                }
                            }
						}
					}

				}
				else
				{
					continue;
				}

			}
			int getClcDicCount = getClcDic.Count;
			int pathClcDicCount = pathClcDic.Count;
			int allCount = 0;
			// Query values are URL-escaped. For example, route "/a" with page=1 and name="a b"
			// becomes "/a?page=1&name=a%20b".
			foreach (string key in getClcDic.Keys)
			{
				// The first parameter appended gets "?" and every later one "&".
				string tag = allCount == 0 ? "?" : "&";
				allCount++;
				request.route += tag + key + "=" + Uri.EscapeDataString(getClcDic[key]);
			}
			// Placeholders are replaced after the query string is appended. A "{arg}" inside a
			// query value is escaped by then, so it stays as it is.
			foreach (string key in pathClcDic.Keys)
			{
				// Path values are inserted as their plain string form without URL escaping, and
				// every occurrence of the placeholder is replaced.
				request.route = request.route.Replace("{" + key + "}", pathClcDic[key]);
			}

		}
		//下Json 自动反序列化
		public static void AutoDeSerialize(JsonData json, HttpMsgResponse response)
		{
			//基于内部特性的反序列化
			InlineDeSerialize(json, response);
		}

		/// <summary>
		/// Builds a map from JSON key to field name first, then fills each mapped field from json.
		/// </summary>
		public static void InlineDeSerialize(JsonData json, MsgBase response)
		{
			var fs = response.GetType().GetFields(System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
			int count = fs.Length;
			// Query and Body fields map from their realKey and are skipped when it is empty, while
			// other fields map from their own name; Dictionary.Add throws if two fields claim the
			// same JSON key.
			Dictionary<string, string> clcDic = new Dictionary<string, string>();

			for (int i = 0; i < count; i++)
			{
				var f = fs[i];
				if (f.MemberType == System.Reflection.MemberTypes.Field)
				{
					object[] customAttributes;
					if ((customAttributes = f.GetCustomAttributes(typeof(Query), false)).Length > 0)
					{
						Query b = customAttributes[0] as Query;
						if (!string.IsNullOrEmpty(b.realKey))
						{
							clcDic.Add(b.realKey, f.Name);
						}
					}
					else if ((customAttributes = f.GetCustomAttributes(typeof(Body), false)).Length > 0)
					{
						Body b = customAttributes[0] as Body;

						if (!string.IsNullOrEmpty(b.realKey))
						{
							clcDic.Add(b.realKey, f.Name);
						}
					}
					else
					{
						clcDic.Add(f.Name, f.Name);
					}
				}
				else
				{
					continue;
				}

			}

			foreach (string key in clcDic.Keys)
			{
				System.Reflection.FieldInfo field = response.GetType().GetField(clcDic[key]);
				// A nested message field is always assigned: to a new instance filled recursively
				// when the key exists, or to null when it does not.
				if (field.FieldType.IsSubclassOf(typeof(MsgBase)))
				{
					// The instance is made through the field type's public parameterless
					// constructor before the key is checked.
					var baseMsg = (MsgBase)Activator.CreateInstance(field.FieldType);
					if (json.ContainsKey(key))
					{
						field.SetValue(response, baseMsg);
						InlineDeSerialize(json[key], baseMsg);
					}
					else
					{
						field.SetValue(response, null);
                    }
				}
				else
				{
					var generType = field.FieldType;

					if (generType.IsGenericType) {
						var genericArguments = generType.GetGenericArguments();

						if (Array.IndexOf(generType.GetInterfaces(), typeof(System.Collections.IEnumerable)) > -1) {
							// Lists are filled in place, so the field must already hold an IList;
							// items are appended to its current contents, and a missing key leaves
							// it unchanged.
							var collection = field.GetValue(response) as System.Collections.IList;

                            if (genericArguments[0].IsSubclassOf(typeof(MsgBase)))
                            {
                                if (json.ContainsKey(key))
                                {
                                    foreach (JsonData item in json[key])
                                    {
                                        MsgBase childrenMsgTemp = (MsgBase)Activator.CreateInstance(genericArguments[0]);
                                        InlineDeSerialize(item, childrenMsgTemp);
                                        collection.Add(childrenMsgTemp);
                                    }
                                }
                            }
                            else
                            {
								if (json.ContainsKey(key))
								{
									foreach (JsonData item in json[key])
									{
                                       
                                        // Each scalar item goes through its ToString text and
                                        // Convert.ChangeType to the element type, so for a
                                        // List<int> the text "5" becomes the int 5.
                                        collection.Add(Convert.ChangeType(item.ToString(), genericArguments[0]));
									}
								}

							}
						}
						else if (field.FieldType.GetGenericTypeDefinition().Equals(typeof(Nullable<>)))
						{
							// A Nullable field gets the JSON text converted to its underlying
							// type, or null when the key is absent; other generic types that are
							// not enumerable are left untouched.
							if (json.ContainsKey(key))
							{
								field.SetValue(response, Convert.ChangeType(json[key].ToString(), field.FieldType.GetGenericArguments()[0]));
							}
							else
							{
								field.SetValue(response, null);
							}
						}

					}
					else
					{
						// Plain fields are converted from the JSON text to the field type; unlike
						// nested messages and Nullable fields, a missing key keeps the field's
						// current value.
						if (json.ContainsKey(key)) {
							field.SetValue(response, Convert.ChangeType(json[key].ToString(), field.FieldType));
						}
						
					}
				}
			}

		}


	}
}
