using System;
using System.Reflection;
using System.Collections.Generic;
using Microsoft.CSharp;
using System.CodeDom.Compiler;
using System.Linq;
using System.Text;

namespace Belsavan.BinarySerializer
{
	public class BinarySerializer
	{
		private Assembly 								_reflectedAssembly;
		private int										_uniqueVarnameCounter;
		private readonly int 							_dependencyDepthLevel;
		private readonly Dictionary<Type, MethodInfo>	_serializers 		= new Dictionary<Type, MethodInfo>();
		private readonly Dictionary<Type, MethodInfo>	_deserializers 		= new Dictionary<Type, MethodInfo>();

		public BinarySerializer(IList<Type> supportedTypes, int dependencyDepthLevel = 1)
		{
			_dependencyDepthLevel = dependencyDepthLevel;
			BuildReflectionTables(supportedTypes, dependencyDepthLevel);
		}

		private void AddDependencies(Assembly assembly, HashSet<Assembly> assemblies, int depth)
		{
			foreach (var ass in assembly.GetReferencedAssemblies())
			{
				try
				{
					var ass2 = Assembly.Load(ass);
					if (!assemblies.Contains(ass2))
					{
						assemblies.Add(ass2);

						if (depth < _dependencyDepthLevel)
						{
							AddDependencies(ass2, assemblies, depth + 1);
						}
					}
				}
				catch (Exception ex)
				{
					Console.WriteLine("Binary Serializer : Exception while adding dependencies. {0}: {1} (assembly : {2})",
						ex.GetType().Name, ex.Message, assembly.GetName().FullName);
				}
			}
		}

		private void BuildReflectionTables(IList<Type> types, int dependencyDepthLevel)
		{
			// Build source code
			var sb = new StringBuilder();
			sb.AppendLine("using System;");
			sb.AppendLine("using " + typeof(FlatBuffer).Namespace + ";");

			sb.AppendLine("namespace Foo {"); //use Foo namespace to avoid conflict in unknown using directives from unknown code

			var assemblies = new HashSet<Assembly>();
			assemblies.Add(typeof(FlatBuffer).Assembly);

			foreach (var type in types)
			{
				if (type.IsNotPublic)
				{
					throw new Exception("All serialized types must be public: " + type.FullName);
				}

				GenerateWrapperCode(type, sb);

				assemblies.Add(type.Assembly);
				AddDependencies(type.Assembly, assemblies, 1);
			}
			sb.AppendLine("}");

			// Compile source code
			var codeProvider = new CSharpCodeProvider(new Dictionary<String, String> { { "CompilerVersion", "v4.0" } });
			var param = new CompilerParameters();
			param.ReferencedAssemblies.AddRange(assemblies.Select(asm=>asm.Location).ToArray());
			param.GenerateInMemory = true;
			param.GenerateExecutable = false;
			param.IncludeDebugInformation = false;
			param.CompilerOptions = "/optimize";
			var results = codeProvider.CompileAssemblyFromSource(param, sb.ToString());
			if (results.Errors.HasErrors)
			{
				StringBuilder errors = new StringBuilder();
				foreach (CompilerError error in results.Errors)
				{
					errors.AppendLine(String.Format("Error ({0}): {1}", error.ErrorNumber, error.ErrorText));
				}
				throw new InvalidOperationException(errors.ToString());
			}
			_reflectedAssembly = results.CompiledAssembly;

			// Extract internal functions
			foreach (var type in types)
			{
				var t = _reflectedAssembly.GetType("Foo." + GetTypeWrapperName(type), true);
				_serializers[type] = t.GetMethod("Serialize", BindingFlags.Static | BindingFlags.Public);
				_deserializers[type] = t.GetMethod("Deserialize", BindingFlags.Static | BindingFlags.Public);
			}
		}

		private static string GetFullTypeIdentifier(Type t)
		{
			var reverseTrail = new List<string>();
			while (true)
			{
				if (t.IsGenericType)
				{
					throw new Exception("Generic types are not supported: " + t.FullName);
				}
				reverseTrail.Add("." + t.Name); // Note: we require nested objects to be serializable too so we don't need their namespace
				var declaringType = t.DeclaringType;
				if (declaringType == null)
				{
					break; // no more nested class
				}
				t = declaringType;
			}
			// A type of the global namespace has no namespace, so the leading dot is dropped.
			return (t.Namespace + string.Concat(Enumerable.Reverse(reverseTrail))).TrimStart('.');
		}

		private static string GetTypeWrapperName(Type t)
		{
			return "wrapper__" + t.GetHashCode().ToString("X"); //note: X forces uppercase for hexadecimal
		}

		private string GetUniqueVarname()
		{
			return "_i" + (++_uniqueVarnameCounter);
		}

		public void Serialize(FlatBuffer buffer, object obj)
		{
			if (obj == null) throw new ArgumentNullException("obj");
			var type = obj.GetType();
			buffer.Add(type.FullName);
			_serializers[type].Invoke(null, new[] { buffer, obj });
		}

		public object Deserialize(FlatBuffer buffer)
		{
			var results = new object[] { buffer, null };
			buffer.StartRead();
			string fullTypeName;
			buffer.Read(out fullTypeName);
			var deserializer = _deserializers.First(pair => pair.Key.FullName == fullTypeName);
			deserializer.Value.Invoke(null, results);
			buffer.EndRead();
			return results[1];
		}

		public T Deserialize<T>(FlatBuffer buffer)
		{
			return (T)Deserialize(buffer);
		}

		public T Deserialize<T>(byte[] buffer)
		{
			return (T)Deserialize(new FlatBuffer(buffer));
		}

		private void RecurseGenerateWrapperSetterCode(string target, Type valueType, List<string> serializeOps, List<string> deserializeOps, ref int objSize, HashSet<Type> blacklistedTypes)
		{
			bool isAbstractValueType = valueType.IsValueType && !valueType.IsPrimitive;
			// Note: we cannot also compile abstract types so we use that test for assuming its members will need to be serialized

			if (valueType.IsArray)
			{
				var elementType = valueType.GetElementType();
				if (blacklistedTypes.Contains(elementType))
				{
					throw new Exception("Cyclic loop are not allowed. Found in type " + valueType.FullName + " for path " + target);
				}

				if (elementType.IsEnum)
				{
					// Arrays of enums need a special processing, let's support it in the future?
					throw new Exception("Arrays of enum are not supported yet. Please report this issue!");
				}

				if (elementType.IsPrimitive)
				{
					// Single memory blocks for direct data access
					serializeOps.Add("buffer.AddVector(" + target + ");");
					deserializeOps.Add("buffer.ReadVector(out " + target + ");");
				}
				else
				{
					// Need to add one by one
					var varname = GetUniqueVarname();
					serializeOps.Add("if (" + target + " == null) buffer.AddNullVector();");
					serializeOps.Add("else {");
					serializeOps.Add("buffer.StartAddVector(" + target + ".Length);");
					serializeOps.Add("for (var " + varname + "=0; " + varname + "<" + target + ".Length; " + varname + "++)");
					serializeOps.Add("{");

					deserializeOps.Add("buffer.ReadVectorSize(out vectorSize);");
					deserializeOps.Add("if (vectorSize == -1) " + target + " = null;");
					deserializeOps.Add("else {");
					deserializeOps.Add(target + " = new " + GetFullTypeIdentifier(elementType) + "[vectorSize];");
					// The bound is the array's own length: a nested array read overwrites vectorSize.
					deserializeOps.Add("for (var " + varname + "=0; " + varname + "<" + target + ".Length; " + varname + "++) {");

					// Call recursively for type cloning
					var recursiveBlacklistedTypes = new HashSet<Type>(blacklistedTypes);
					recursiveBlacklistedTypes.Add(valueType);
					RecurseGenerateWrapperSetterCode(target + "[" + varname + "]", elementType, serializeOps, deserializeOps, ref objSize, recursiveBlacklistedTypes);
					serializeOps.Add("}");
					serializeOps.Add("buffer.EndAddVector();");
					serializeOps.Add("}");
					deserializeOps.Add("}");
					deserializeOps.Add("}");
				}
				return;
			}

			if (valueType.IsPrimitive)
			{
				serializeOps.Add("buffer.Add(" + target + ");");
				deserializeOps.Add("buffer.Read(out " + target + ");");
				objSize += System.Runtime.InteropServices.Marshal.SizeOf(valueType);
				return;
			}

			if (valueType == typeof(string))
			{
				serializeOps.Add("buffer.Add(" + target + ");");
				deserializeOps.Add("buffer.Read(out " + target + ");");
				objSize += 4; // string length marker
				return;
			}

			if (valueType.IsInterface)
			{
				// Interfaces could be supported by replicating polymorphism, but it requires changes to the API.
				throw new Exception("Cannot serialize interface fields. Found in type " + valueType.FullName + " for path " + target);
			}
			if (valueType == typeof(Object))
			{
				throw new Exception("Cannot serialize raw object fields. Found in type " + valueType.FullName + " for path " + target);
			}

			bool isClass = valueType.IsClass;

			if (valueType.IsEnum)
			{
				serializeOps.Add("buffer.AddEnum(" + target + ");");
				deserializeOps.Add("buffer.ReadEnum(out " + target + ");");
				objSize += 8; // cast to largest known integer type, which is Int64
				return;
			}

			if (isClass || isAbstractValueType)
			{
				// ReSharper disable once InvertIf
				if (valueType.Assembly == typeof(int).Assembly)
				{
					// It is possible (unlikely) to make that work but require extensive knowledge of the runtime internals, let's not go there
					throw new Exception(".NET Core classes cannot be serialized. Found in type " + valueType.FullName + " for path " + target);
				}

				if (valueType.IsAbstract)
				{
					throw new Exception("Cannot serialize abstract classes. Use the specific implementation type directly instead. Found in type " + valueType.FullName + " for path " + target);
				}

				var isNestedObject = isClass;

				if (blacklistedTypes.Contains(valueType))
				{
					throw new Exception("Cyclic loop are not allowed. Found in type " + valueType.FullName + " for path " + target);
				}

				if (isNestedObject)
				{
					if (valueType.GetConstructor(new Type[0]) == null)
					{
						throw new Exception("Nested type cannot be created. Please provide a public parameterless constructor. Found in type " + valueType.FullName + " for path " + target);
					}

					serializeOps.Add("if (" + target + " == null) {");
					serializeOps.Add("buffer.Add(true);");
					serializeOps.Add("} else {");
					serializeOps.Add("buffer.Add(false);");

					deserializeOps.Add("buffer.Read(out isNull);");
					deserializeOps.Add("if (isNull) " + target + " = null;");
					deserializeOps.Add("else {");
					deserializeOps.Add(target + " = new " + GetFullTypeIdentifier(valueType) + "();");
				}

				var recursiveBlacklistedTypes = new HashSet<Type>(blacklistedTypes);
				recursiveBlacklistedTypes.Add(valueType);
				RecurseGenerateObjectWrapperCode(target, valueType, serializeOps, deserializeOps, ref objSize, recursiveBlacklistedTypes);

				if (isNestedObject)
				{
					serializeOps.Add("}");

					deserializeOps.Add("}");
				}
				return;
			}

			throw new Exception("Unsupported type: " + valueType.FullName + ". Please report this issue!");
		}

		private void RecurseGenerateObjectWrapperCode(string target, Type type, List<string> serializeOps, List<string> deserializeOps, ref int objSize, HashSet<Type> blacklistedTypes)
		{
			var fields = GetSerializableFields(type);
			foreach (var field in fields)
			{
				var t = field.FieldType;
				RecurseGenerateWrapperSetterCode(target + "." + field.Name, t, serializeOps, deserializeOps, ref objSize, new HashSet<Type>(blacklistedTypes));
			}
		}

		private static IEnumerable<FieldInfo> GetSerializableFields(Type type)
		{
			return type.GetFields(BindingFlags.Public | BindingFlags.Instance).Where(fi => !fi.Attributes.HasFlag(FieldAttributes.InitOnly));
		}

		private void GenerateWrapperCode(Type type, StringBuilder code)
		{
			code.AppendLine("public static class " + GetTypeWrapperName(type) + "{");

			var serializeOps = new List<string>();
			var deserializeOps = new List<string>();
			deserializeOps.Add("bool isNull;");
			deserializeOps.Add("int vectorSize;");

			var objSize = 0;
			var blacklistedTypes = new HashSet<Type>();
			RecurseGenerateWrapperSetterCode("target", type, serializeOps, deserializeOps, ref objSize, blacklistedTypes);

			code.AppendLine("public static void Serialize (FlatBuffer buffer, " + GetFullTypeIdentifier(type) + " target) {");
			code.AppendLine("\tbuffer.Resize(" + objSize + ");");
			foreach (var x in serializeOps)
			{
				code.AppendLine("\t" + x);
			}
			code.AppendLine("}");

			code.AppendLine("public static void Deserialize (FlatBuffer buffer, out " + GetFullTypeIdentifier(type) + " target) {");
			foreach (var x in deserializeOps)
			{
				code.AppendLine("\t" + x);
			}
			code.AppendLine("}");

			code.AppendLine("}");
		}
	}

	/// <summary>
	/// A simple growable buffer implementation allowing efficient serialization of data.
	/// The class itself is intentially straightforward and intended to be used alongside a serializer application, which is out of scope of this class.
	/// The Serialize / Deserialize methods are compiled at runtime so that they can leverage all the optimization the compiler can provide.
	/// Temporary object allocations are avoided as much as possible, even within the compiled code.
	/// Memory blocks are copied as is without any postprocessing.
	/// Data endianness is not managed, as it's primary intended for net communication between clients using the same architecture.
	/// Data types supported are value types and reference types (such as structures and objects) and fixed arrays of any such types.
	/// The flatbuffer is not supposed to be thread-safe.
	/// </summary>
	public class FlatBuffer
	{
		private byte[] 	_data;
		private int	 	_length;
		private int 	_readOffset;

		/// <summary>
		/// Creates a new buffer using the specified initial buffer capacity
		/// </summary>
		/// <param name="initialCapacity"></param>
		public FlatBuffer(int initialCapacity)
		{
			_data = new byte[initialCapacity];
		}

		/// <summary>
		/// Creates a new buffer using the specified initial data
		/// </summary>
		/// <param name="buffer"></param>
		public FlatBuffer(byte[] buffer)
		{
			_data = buffer;
			_length = buffer.Length;
		}

		/// <summary>
		/// Empties the buffer. Note that the internal capacity is untouched
		/// </summary>
		public void Clear()
		{
			_length = 0;
		}

		/// <summary>
		/// Gets a segment containing the buffer serialized data
		/// </summary>
		/// <returns></returns>
		public ArraySegment<byte> GetData()
		{
			return new ArraySegment<byte>(_data, 0, _length);
		}

		/// <summary>
		/// Adds an element into the buffer, extending the buffer if needed
		/// In a Resize-first automation, this allows the compiler to optimize guards checks away
		/// </summary>
		/// <param name="x"></param>
		public void Add(byte x)
		{
			Resize(1); _data[_length++] = x;
		}

		/// <summary>
		/// Adds an element into the buffer, extending the buffer if needed
		/// In a Resize-first automation, this allows the compiler to optimize guards checks away
		/// </summary>
		public void Add(sbyte x)
		{
			Resize(1); _data[_length++] = (byte)x;
		}

		/// <summary>
		/// Adds an element into the buffer, extending the buffer if needed
		/// In a Resize-first automation, this allows the compiler to optimize guards checks away
		/// </summary>
		public unsafe void Add(short x)
		{
			Resize(2); fixed (void* ptr = &_data[_length]) *(short*)ptr = x; _length += 2;
		}

		/// <summary>
		/// Adds an element into the buffer, extending the buffer if needed
		/// In a Resize-first automation, this allows the compiler to optimize guards checks away
		/// </summary>
		public unsafe void Add(ushort x)
		{
			Resize(2); fixed (void* ptr = &_data[_length]) *(ushort*)ptr = x; _length += 2;
		}

		/// <summary>
		/// Adds an element into the buffer, extending the buffer if needed
		/// In a Resize-first automation, this allows the compiler to optimize guards checks away
		/// </summary>
		public unsafe void Add(int x)
		{
			Resize(4); fixed (void* ptr = &_data[_length]) *(int*)ptr = x; _length += 4;
		}

		/// <summary>
		/// Adds an element into the buffer, extending the buffer if needed.
		/// In a Resize-first automation, this allows the compiler to optimize guards checks away
		/// </summary>
		public unsafe void Add(uint x)
		{
			Resize(4); fixed (void* ptr = &_data[_length]) *(int*)ptr = (int)x; _length += 4;
		}

		/// <summary>
		/// Adds an element into the buffer, extending the buffer if needed
		/// In a Resize-first automation, this allows the compiler to optimize guards checks away
		/// </summary>
		public unsafe void Add(long x)
		{
			Resize(8); fixed (void* ptr = &_data[_length]) *(long*)ptr = x; _length += 8;
		}

		/// <summary>
		/// Adds an element into the buffer, extending the buffer if needed
		/// In a Resize-first automation, this allows the compiler to optimize guards checks away
		/// </summary>
		public unsafe void Add(ulong x)
		{
			Resize(8); fixed (void* ptr = &_data[_length]) *(long*)ptr = (long)x; _length += 8;
		}

		/// <summary>
		/// Adds an element into the buffer, extending the buffer if needed
		/// In a Resize-first automation, this allows the compiler to optimize guards checks away
		/// </summary>
		public unsafe void Add(float x)
		{
			Resize(4); fixed (void* ptr = &_data[_length]) *(float*)ptr = x; _length += 4;
		}

		/// <summary>
		/// Adds an element into the buffer, extending the buffer if needed
		/// In a Resize-first automation, this allows the compiler to optimize guards checks away
		/// </summary>
		public unsafe void Add(double x)
		{
			Resize(8); fixed (void* ptr = &_data[_length]) *(double*)ptr = x; _length += 8;
		}

		/// <summary>
		/// Adds an element into the buffer, extending the buffer if needed
		/// In a Resize-first automation, this allows the compiler to optimize guards checks away
		/// </summary>
		public unsafe void Add(char x)
		{
			Resize(2); fixed (void* ptr = &_data[_length]) *(char*)ptr = x; _length += 2;
		}

		/// <summary>
		/// Adds an element into the buffer, extending the buffer if needed
		/// In a Resize-first automation, this allows the compiler to optimize guards checks away
		/// </summary>
		public unsafe void Add(bool x)
		{
			Resize(1); fixed (void* ptr = &_data[_length]) *(bool*)ptr = x; _length++;
		}

		/// <summary>
		/// Adds an element into the buffer, extending the buffer if needed
		/// In a Resize-first automation, this allows the compiler to optimize guards checks away
		/// </summary>
		public unsafe void Add(string x)
		{
			if (x == null)
			{
				Add(-1);
				return;
			}
			Add(x.Length);
			var numBytes = x.Length * 2;
			Resize(numBytes);
			fixed (void* ptr = x) System.Runtime.InteropServices.Marshal.Copy(new IntPtr(ptr), _data, _length, numBytes);
			_length += numBytes;
		}

		/// <summary>
		/// Adds an element into the buffer, extending the buffer if needed
		/// In a Resize-first automation, this allows the compiler to optimize guards checks away
		/// </summary>
		public void AddEnum(Enum val)
		{
			Add(Convert.ToInt64(val)); // serialize to int 64 whatever the enum underlying type because that is how Enum.GetUnderlyingTYpe work... (safe)
		}

		/// <summary>
		/// Adds an element into the buffer, extending the buffer if needed
		/// In a Resize-first automation, this allows the compiler to optimize guards checks away
		/// </summary>
		public void StartAddVector(int count)
		{
			Add(count);
		}

		/// <summary>
		/// Adds an element into the buffer, extending the buffer if needed
		/// In a Resize-first automation, this allows the compiler to optimize guards checks away
		/// </summary>
		public void AddNullVector()
		{
			StartAddVector(-1);
		}

		/// <summary>
		/// Adds an element into the buffer, extending the buffer if needed
		/// In a Resize-first automation, this allows the compiler to optimize guards checks away
		/// </summary>
		public void EndAddVector()
		{
			//nothing to do
		}

		/// <summary>
		/// Adds an element into the buffer, extending the buffer if needed
		/// In a Resize-first automation, this allows the compiler to optimize guards checks away
		/// </summary>
		public void AddVector(byte[] x)
		{
			if (x == null) { AddNullVector(); return; }
			StartAddVector(x.Length);
			Resize(x.Length);
			Buffer.BlockCopy(x, 0, _data, _length, x.Length);
			_length += x.Length;
			EndAddVector();
		}

		/// <summary>
		/// Adds an element into the buffer, extending the buffer if needed
		/// In a Resize-first automation, this allows the compiler to optimize guards checks away
		/// </summary>
		public void AddVector(sbyte[] x)
		{
			if (x == null) { AddNullVector(); return; }
			StartAddVector(x.Length);
			Resize(x.Length);
			Buffer.BlockCopy(x, 0, _data, _length, x.Length);
			_length += x.Length;
			EndAddVector();
		}

		/// <summary>
		/// Adds an element into the buffer, extending the buffer if needed
		/// In a Resize-first automation, this allows the compiler to optimize guards checks away
		/// </summary>
		public void AddVector(short[] x)
		{
			if (x == null) { AddNullVector(); return; }
			StartAddVector(x.Length);
			Resize(x.Length * 2);
			Buffer.BlockCopy(x, 0, _data, _length, x.Length * 2);
			_length += x.Length * 2;
			EndAddVector();
		}

		/// <summary>
		/// Adds an element into the buffer, extending the buffer if needed
		/// In a Resize-first automation, this allows the compiler to optimize guards checks away
		/// </summary>
		public void AddVector(ushort[] x)
		{
			if (x == null) { AddNullVector(); return; }
			StartAddVector(x.Length);
			Resize(x.Length * 2);
			Buffer.BlockCopy(x, 0, _data, _length, x.Length * 2);
			_length += x.Length * 2;
			EndAddVector();
		}

		/// <summary>
		/// Adds an element into the buffer, extending the buffer if needed
		/// In a Resize-first automation, this allows the compiler to optimize guards checks away
		/// </summary>
		public void AddVector(int[] x)
		{
			if (x == null) { AddNullVector(); return; }
			StartAddVector(x.Length);
			Resize(x.Length * 4);
			Buffer.BlockCopy(x, 0, _data, _length, x.Length * 4);
			_length += x.Length * 4;
			EndAddVector();
		}

		/// <summary>
		/// Adds an element into the buffer, extending the buffer if needed
		/// In a Resize-first automation, this allows the compiler to optimize guards checks away
		/// </summary>
		public void AddVector(uint[] x)
		{
			if (x == null) { AddNullVector(); return; }
			StartAddVector(x.Length);
			Resize(x.Length * 4);
			Buffer.BlockCopy(x, 0, _data, _length, x.Length * 4);
			_length += x.Length * 4;
			EndAddVector();
		}

		/// <summary>
		/// Adds an element into the buffer, extending the buffer if needed
		/// In a Resize-first automation, this allows the compiler to optimize guards checks away
		/// </summary>
		public void AddVector(long[] x)
		{
			if (x == null) { AddNullVector(); return; }
			StartAddVector(x.Length);
			Resize(x.Length * 8);
			Buffer.BlockCopy(x, 0, _data, _length, x.Length * 8);
			_length += x.Length * 8;
			EndAddVector();
		}

		/// <summary>
		/// Adds an element into the buffer, extending the buffer if needed
		/// In a Resize-first automation, this allows the compiler to optimize guards checks away
		/// </summary>
		public void AddVector(ulong[] x)
		{
			if (x == null) { AddNullVector(); return; }
			StartAddVector(x.Length);
			Resize(x.Length * 8);
			Buffer.BlockCopy(x, 0, _data, _length, x.Length * 8);
			_length += x.Length * 8;
			EndAddVector();
		}

		/// <summary>
		/// Adds an element into the buffer, extending the buffer if needed
		/// In a Resize-first automation, this allows the compiler to optimize guards checks away
		/// </summary>
		public void AddVector(float[] x)
		{
			if (x == null) { AddNullVector(); return; }
			StartAddVector(x.Length);
			Resize(x.Length * 4);
			Buffer.BlockCopy(x, 0, _data, _length, x.Length * 4);
			_length += x.Length * 4;
			EndAddVector();
		}

		/// <summary>
		/// Adds an element into the buffer, extending the buffer if needed
		/// In a Resize-first automation, this allows the compiler to optimize guards checks away
		/// </summary>
		public void AddVector(double[] x)
		{
			if (x == null) { AddNullVector(); return; }
			StartAddVector(x.Length);
			Resize(x.Length * 8);
			Buffer.BlockCopy(x, 0, _data, _length, x.Length * 8);
			_length += x.Length * 8;
			EndAddVector();
		}

		/// <summary>
		/// Adds an element into the buffer, extending the buffer if needed
		/// In a Resize-first automation, this allows the compiler to optimize guards checks away
		/// </summary>
		public void AddVector(char[] x)
		{
			if (x == null) { AddNullVector(); return; }
			StartAddVector(x.Length);
			Resize(x.Length * 2);
			Buffer.BlockCopy(x, 0, _data, _length, x.Length * 2);
			_length += x.Length * 2;
			EndAddVector();
		}

		/// <summary>
		/// Adds an element into the buffer, extending the buffer if needed
		/// In a Resize-first automation, this allows the compiler to optimize guards checks away
		/// </summary>
		public void AddVector(bool[] x)
		{
			if (x == null) { AddNullVector(); return; }
			StartAddVector(x.Length);
			Resize(x.Length);
			Buffer.BlockCopy(x, 0, _data, _length, x.Length);
			_length += x.Length;
			EndAddVector();
		}

		/// <summary>
		/// Resets the internal read offset to the start of the buffer
		/// </summary>
		public void StartRead()
		{
			_readOffset = 0;
		}

		/// <summary>
		/// Termination API call designed to be more stable than directly resetting the read offset in case the internal implementation changes
		/// </summary>
		public void EndRead()
		{
			//nothing to do
		}

		private void AssertRead(int offset)
		{
			if (offset < 0 || offset > _data.Length - _readOffset) throw new IndexOutOfRangeException("Attempt to read buffer outside of its range");
		}

		private void AssertReadElements(int count, int elementSize)
		{
			if (count < 0 || count > int.MaxValue / elementSize) throw new IndexOutOfRangeException("Attempt to read buffer outside of its range");
			AssertRead(count * elementSize);
		}

		/// <summary>
		/// Read out an element from the buffer using internal read offset and increment the read offset accordingly
		/// Note: AssertRead is used so that we prevent out of memory writes. 
		/// Can be disabled when publishing for an easiest-to-predict performance gain
		/// </summary>
		public void Read(out byte x)
		{
			AssertRead(1); x = _data[_readOffset++];
		}

		/// <summary>
		/// Read out an element from the buffer using internal read offset and increment the read offset accordingly
		/// Note: AssertRead is used so that we prevent out of memory writes. 
		/// Can be disabled when publishing for an easiest-to-predict performance gain
		/// </summary>
		public void Read(out sbyte x)
		{
			AssertRead(1); x = (sbyte)_data[_readOffset++];
		}

		/// <summary>
		/// Read out an element from the buffer using internal read offset and increment the read offset accordingly
		/// Note: AssertRead is used so that we prevent out of memory writes. 
		/// Can be disabled when publishing for an easiest-to-predict performance gain
		/// </summary>
		public unsafe void Read(out short x)
		{
			AssertRead(2); fixed (void* ptr = &_data[_readOffset]) x = *(short*)ptr; _readOffset += 2;
		}

		/// <summary>
		/// Read out an element from the buffer using internal read offset and increment the read offset accordingly
		/// Note: AssertRead is used so that we prevent out of memory writes. 
		/// Can be disabled when publishing for an easiest-to-predict performance gain
		/// </summary>
		public unsafe void Read(out ushort x)
		{
			AssertRead(2); fixed (void* ptr = &_data[_readOffset]) x = *(ushort*)ptr; _readOffset += 2;
		}

		/// <summary>
		/// Read out an element from the buffer using internal read offset and increment the read offset accordingly
		/// Note: AssertRead is used so that we prevent out of memory writes. 
		/// Can be disabled when publishing for an easiest-to-predict performance gain
		/// </summary>
		public unsafe void Read(out int x)
		{
			AssertRead(4); fixed (void* ptr = &_data[_readOffset]) x = *(int*)ptr; _readOffset += 4;
		}

		/// <summary>
		/// Read out an element from the buffer using internal read offset and increment the read offset accordingly
		/// Note: AssertRead is used so that we prevent out of memory writes. 
		/// Can be disabled when publishing for an easiest-to-predict performance gain
		/// </summary>
		public unsafe void Read(out uint x)
		{
			AssertRead(4); fixed (void* ptr = &_data[_readOffset]) x = *(uint*)ptr; _readOffset += 4;
		}

		/// <summary>
		/// Read out an element from the buffer using internal read offset and increment the read offset accordingly
		/// Note: AssertRead is used so that we prevent out of memory writes. 
		/// Can be disabled when publishing for an easiest-to-predict performance gain
		/// </summary>
		public unsafe void Read(out long x)
		{
			AssertRead(8); fixed (void* ptr = &_data[_readOffset]) x = *(long*)ptr; _readOffset += 8;
		}

		/// <summary>
		/// Read out an element from the buffer using internal read offset and increment the read offset accordingly
		/// Note: AssertRead is used so that we prevent out of memory writes. 
		/// Can be disabled when publishing for an easiest-to-predict performance gain
		/// </summary>
		public unsafe void Read(out ulong x)
		{
			AssertRead(8); fixed (void* ptr = &_data[_readOffset]) x = (ulong)*(long*)ptr; _readOffset += 8;
		}

		/// <summary>
		/// Read out an element from the buffer using internal read offset and increment the read offset accordingly
		/// Note: AssertRead is used so that we prevent out of memory writes. 
		/// Can be disabled when publishing for an easiest-to-predict performance gain
		/// </summary>
		public unsafe void Read(out float x)
		{
			AssertRead(4); fixed (void* ptr = &_data[_readOffset]) x = *(float*)ptr; _readOffset += 4;
		}

		/// <summary>
		/// Read out an element from the buffer using internal read offset and increment the read offset accordingly
		/// Note: AssertRead is used so that we prevent out of memory writes. 
		/// Can be disabled when publishing for an easiest-to-predict performance gain
		/// </summary>
		public unsafe void Read(out double x)
		{
			AssertRead(8); fixed (void* ptr = &_data[_readOffset]) x = *(double*)ptr; _readOffset += 8;
		}

		/// <summary>
		/// Read out an element from the buffer using internal read offset and increment the read offset accordingly
		/// Note: AssertRead is used so that we prevent out of memory writes. 
		/// Can be disabled when publishing for an easiest-to-predict performance gain
		/// </summary>
		public unsafe void Read(out char x)
		{
			AssertRead(2); fixed (void* ptr = &_data[_readOffset]) x = (char)*(ushort*)ptr; _readOffset += 2;
		}

		/// <summary>
		/// Read out an element from the buffer using internal read offset and increment the read offset accordingly
		/// Note: AssertRead is used so that we prevent out of memory writes. 
		/// Can be disabled when publishing for an easiest-to-predict performance gain
		/// </summary>
		public unsafe void Read(out bool x)
		{
			AssertRead(1); fixed (void* ptr = &_data[_readOffset]) x = *(bool*)ptr; _readOffset++;
		}

		/// <summary>
		/// Read out an element from the buffer using internal read offset and increment the read offset accordingly
		/// Note: AssertRead is used so that we prevent out of memory writes. 
		/// Can be disabled when publishing for an easiest-to-predict performance gain
		/// </summary>
		public unsafe void Read(out string x)
		{
			int len;
			Read(out len); //string length
			if (len == -1) { x = null; return; }
			AssertReadElements(len, 2);
			fixed (byte* ptr = _data) x = new string((char*)(ptr + _readOffset), 0, len);
			_readOffset += len * 2;
		}
		
		/// <summary>
		/// Read out an element from the buffer using internal read offset and increment the read offset accordingly
		/// Note: AssertRead is used so that we prevent out of memory writes. 
		/// Can be disabled when publishing for an easiest-to-predict performance gain
		/// </summary>
		public void ReadEnum<T>(out T x)
		{
			long l;
			Read(out l); // Enums are transmitted as Int64 whatever their underlying type
			x = (T)Enum.ToObject(typeof(T), l);
		}

		/// <summary>
		/// Read out an element from the buffer using internal read offset and increment the read offset accordingly
		/// Note: AssertRead is used so that we prevent out of memory writes. 
		/// Can be disabled when publishing for an easiest-to-predict performance gain
		/// </summary>
		public void ReadVectorSize(out int size)
		{
			Read(out size);
		}

		/// <summary>
		/// Read out a memory block from the buffer using internal read offset and increment the read offset accordingly
		/// Note: AssertRead is used so that we prevent out of memory writes. 
		/// Can be disabled when publishing for an easiest-to-predict performance gain
		/// </summary>
		public void ReadVector(out byte[] array)
		{
			int size;
			ReadVectorSize(out size);
			if (size == -1) { array = null; return; }
			AssertRead(size);
			array = new byte[size];
			Buffer.BlockCopy(_data, _readOffset, array, 0, size);
			_readOffset += size;
		}

		/// <summary>
		/// Read out a memory block from the buffer using internal read offset and increment the read offset accordingly
		/// Note: AssertRead is used so that we prevent out of memory writes. 
		/// Can be disabled when publishing for an easiest-to-predict performance gain
		/// </summary>
		public void ReadVector(out sbyte[] array)
		{
			int size;
			ReadVectorSize(out size);
			if (size == -1) { array = null; return; }
			AssertRead(size);
			array = new sbyte[size];
			Buffer.BlockCopy(_data, _readOffset, array, 0, size);
			_readOffset += size;
		}

		/// <summary>
		/// Read out a memory block from the buffer using internal read offset and increment the read offset accordingly
		/// Note: AssertRead is used so that we prevent out of memory writes. 
		/// Can be disabled when publishing for an easiest-to-predict performance gain
		/// </summary>
		public void ReadVector(out short[] array)
		{
			int size;
			ReadVectorSize(out size);
			if (size == -1) { array = null; return; }
			AssertReadElements(size, 2);
			array = new short[size];
			Buffer.BlockCopy(_data, _readOffset, array, 0, size * 2);
			_readOffset += size * 2;
		}

		/// <summary>
		/// Read out a memory block from the buffer using internal read offset and increment the read offset accordingly
		/// Note: AssertRead is used so that we prevent out of memory writes. 
		/// Can be disabled when publishing for an easiest-to-predict performance gain
		/// </summary>
		public void ReadVector(out ushort[] array)
		{
			int size;
			ReadVectorSize(out size);
			if (size == -1) { array = null; return; }
			AssertReadElements(size, 2);
			array = new ushort[size];
			Buffer.BlockCopy(_data, _readOffset, array, 0, size * 2);
			_readOffset += size * 2;
		}

		/// <summary>
		/// Read out a memory block from the buffer using internal read offset and increment the read offset accordingly
		/// Note: AssertRead is used so that we prevent out of memory writes. 
		/// Can be disabled when publishing for an easiest-to-predict performance gain
		/// </summary>
		public void ReadVector(out int[] array)
		{
			int size;
			ReadVectorSize(out size);
			if (size == -1) { array = null; return; }
			AssertReadElements(size, 4);
			array = new int[size];
			Buffer.BlockCopy(_data, _readOffset, array, 0, size * 4);
			_readOffset += size * 4;
		}

		/// <summary>
		/// Read out a memory block from the buffer using internal read offset and increment the read offset accordingly
		/// Note: AssertRead is used so that we prevent out of memory writes. 
		/// Can be disabled when publishing for an easiest-to-predict performance gain
		/// </summary>
		public void ReadVector(out uint[] array)
		{
			int size;
			ReadVectorSize(out size);
			if (size == -1) { array = null; return; }
			AssertReadElements(size, 4);
			array = new uint[size];
			Buffer.BlockCopy(_data, _readOffset, array, 0, size * 4);
			_readOffset += size * 4;
		}

		/// <summary>
		/// Read out a memory block from the buffer using internal read offset and increment the read offset accordingly
		/// Note: AssertRead is used so that we prevent out of memory writes. 
		/// Can be disabled when publishing for an easiest-to-predict performance gain
		/// </summary>
		public void ReadVector(out long[] array)
		{
			int size;
			ReadVectorSize(out size);
			if (size == -1) { array = null; return; }
			AssertReadElements(size, 8);
			array = new long[size];
			Buffer.BlockCopy(_data, _readOffset, array, 0, size * 8);
			_readOffset += size * 8;
		}

		/// <summary>
		/// Read out a memory block from the buffer using internal read offset and increment the read offset accordingly
		/// Note: AssertRead is used so that we prevent out of memory writes. 
		/// Can be disabled when publishing for an easiest-to-predict performance gain
		/// </summary>
		public void ReadVector(out ulong[] array)
		{
			int size;
			ReadVectorSize(out size);
			if (size == -1) { array = null; return; }
			AssertReadElements(size, 8);
			array = new ulong[size];
			Buffer.BlockCopy(_data, _readOffset, array, 0, size * 8);
			_readOffset += size * 8;
		}

		/// <summary>
		/// Read out a memory block from the buffer using internal read offset and increment the read offset accordingly
		/// Note: AssertRead is used so that we prevent out of memory writes. 
		/// Can be disabled when publishing for an easiest-to-predict performance gain
		/// </summary>
		public void ReadVector(out float[] array)
		{
			int size;
			ReadVectorSize(out size);
			if (size == -1) { array = null; return; }
			AssertReadElements(size, 4);
			array = new float[size];
			Buffer.BlockCopy(_data, _readOffset, array, 0, size * 4);
			_readOffset += size * 4;
		}

		/// <summary>
		/// Read out a memory block from the buffer using internal read offset and increment the read offset accordingly
		/// Note: AssertRead is used so that we prevent out of memory writes. 
		/// Can be disabled when publishing for an easiest-to-predict performance gain
		/// </summary>
		public void ReadVector(out double[] array)
		{
			int size;
			ReadVectorSize(out size);
			if (size == -1) { array = null; return; }
			AssertReadElements(size, 8);
			array = new double[size];
			Buffer.BlockCopy(_data, _readOffset, array, 0, size * 8);
			_readOffset += size * 8;
		}

		/// <summary>
		/// Read out a memory block from the buffer using internal read offset and increment the read offset accordingly
		/// Note: AssertRead is used so that we prevent out of memory writes. 
		/// Can be disabled when publishing for an easiest-to-predict performance gain
		/// </summary>
		public void ReadVector(out char[] array)
		{
			int size;
			ReadVectorSize(out size);
			if (size == -1) { array = null; return; }
			AssertReadElements(size, 2);
			array = new char[size];
			Buffer.BlockCopy(_data, _readOffset, array, 0, size * 2);
			_readOffset += size * 2;
		}

		/// <summary>
		/// Read out a memory block from the buffer using internal read offset and increment the read offset accordingly
		/// Note: AssertRead is used so that we prevent out of memory writes. 
		/// Can be disabled when publishing for an easiest-to-predict performance gain
		/// </summary>
		public void ReadVector(out bool[] array)
		{
			int size;
			ReadVectorSize(out size);
			if (size == -1) { array = null; return; }
			AssertRead(size);
			array = new bool[size];
			Buffer.BlockCopy(_data, _readOffset, array, 0, size);
			_readOffset += size;
		}

		/// <summary>
		/// Low level utility to resize the buffer
		/// Most of the time you probably want to use Add calls instead
		/// This is much more performant than adding one by one each time
		/// </summary>
		public void Resize(int length)
		{
			// Note: we could support removing from the buffer at some point... that would require copying data first. Let's see if any use case comes up.
			if (_length + length <= _data.Length)
			{
				return;
			}
			var newBuffer = new byte[Math.Max(_length + length, _data.Length << 1)];
			Buffer.BlockCopy(_data, 0, newBuffer, 0, _length);
			_data = newBuffer;
		}
	}
}
