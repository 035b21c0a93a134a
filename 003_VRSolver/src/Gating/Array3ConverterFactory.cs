/*
 * Writes three-dimensional arrays to JSON as nested arrays and reads them back with
 * System.Text.Json. The factory accepts any rank-3 array type and builds a converter for its
 * element type. Reading deserializes nested lists and copies them into a rectangular array,
 * rejecting ragged input. The file also holds a tolerance-based double comparer and a
 * parts-with-weight pair.
 */
namespace Gating {
	internal class Array3ConverterFactory : System.Text.Json.Serialization.JsonConverterFactory {
		public override bool CanConvert(System.Type typeToConvert) {
			return typeToConvert.IsArray && typeToConvert.GetArrayRank() == 3;
		}

		public override System.Text.Json.Serialization.JsonConverter CreateConverter(System.Type typeToConvert, System.Text.Json.JsonSerializerOptions options) {
			// Builds the private generic converter for the array's element type and passes the
			// options to its public constructor, e.g. double[,,] yields Array3Converter<double>.
			return (System.Text.Json.Serialization.JsonConverter)System.Activator.CreateInstance(typeof(Array3Converter<>).MakeGenericType(new System.Type[] { typeToConvert.GetElementType()! }), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, null, new object[] { options }, null)!;
		}
		private class Array3Converter<T0> : System.Text.Json.Serialization.JsonConverter<T0[,,]> {
			private readonly System.Text.Json.Serialization.JsonConverter<T0> elementConverter;

			public Array3Converter(System.Text.Json.JsonSerializerOptions options) {
				// For object elements no converter is looked up, so the null field makes
				// WriteElement fall back to JsonSerializer.Serialize.
				elementConverter = typeof(T0) == typeof(object) ? null! : (System.Text.Json.Serialization.JsonConverter<T0>)options.GetConverter(typeof(T0));
			}

			public override void Write(System.Text.Json.Utf8JsonWriter writer, T0[,,] value, System.Text.Json.JsonSerializerOptions options) {
				// Dimension 0 is written outermost, so a 2x3x4 array becomes 2 arrays of 3 arrays
				// of 4 values.
				int rank_0 = value.GetLength(0);
				int rank_1 = value.GetLength(1);
				int rank_2 = value.GetLength(2);
				writer.WriteStartArray();
				for(int i_0 = 0; i_0 < rank_0; i_0++) {
					writer.WriteStartArray();
					for(int i_1 = 0; i_1 < rank_1; i_1++) {
						writer.WriteStartArray();
						for(int i_2 = 0 ; i_2 < rank_2 ; i_2++) {
							ConverterExtensions.WriteElement<T0>(elementConverter, writer, value[i_0, i_1, i_2], options);
						}
						writer.WriteEndArray();
					}
					writer.WriteEndArray();
				}
				writer.WriteEndArray();
			}

			public override T0[,,] Read(ref System.Text.Json.Utf8JsonReader reader, System.Type typeToConvert, System.Text.Json.JsonSerializerOptions options) {
				// A JSON null yields a null array; otherwise ToArray3 copies the nested lists and
				// throws on ragged input.
				var value = System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.List<System.Collections.Generic.List<System.Collections.Generic.List<T0>>>>(ref reader, options);
				return value == null ? null! : Array3Extensions.ToArray3<T0>(value);
			}
		}
	}

	internal static class Array3Extensions {
		public static T0[,,] ToArray3<T0>(this System.Collections.Generic.List<System.Collections.Generic.List<System.Collections.Generic.List<T0>>> source) {
			int rank_0 = source.Count;
			// Inner lengths come from the first element; an empty outer list gives a 0x0x0 array,
			// and an empty first middle list makes rank_2 zero.
			int rank_1 = rank_0 > 0 ? source[0].Count : 0;
			int rank_2 = rank_1 > 0 ? source[0][0].Count : 0;
			T0[,,] value = new T0[rank_0, rank_1, rank_2];
			for(int i_0 = 0; i_0 < rank_0; i_0++) {
				System.Collections.Generic.List<System.Collections.Generic.List<T0>> level_0 = source[i_0];
				// Each list must match the lengths taken from the first ones, e.g. [[[1,2]],[[3]]]
				// gives sizes 2x1x2 and throws at the inner list [3].
				if(level_0.Count != rank_1) {
					throw new System.InvalidOperationException();
				}
				for(int i_1 = 0; i_1 < rank_1; i_1++) {
					System.Collections.Generic.List<T0> level_1 = level_0[i_1];
					if(level_1.Count != rank_2) {
						throw new System.InvalidOperationException();
					}
					for(int i_2 = 0; i_2 < rank_2; i_2++) {
						value[i_0, i_1, i_2] = level_1[i_2];
					}
				}
			}
			return value;
		}
	}

	internal static class ConverterExtensions {
		public static void WriteElement<T>(this System.Text.Json.Serialization.JsonConverter<T> converter, System.Text.Json.Utf8JsonWriter writer, T value, System.Text.Json.JsonSerializerOptions options) {
			if(converter != null) {
				converter.Write(writer, value, options);
			}
			else {
				System.Text.Json.JsonSerializer.Serialize(writer, value, options);
			}
		}
	}

	internal class DoubleComparer {
		/// <summary>
		/// Values count as equal when they differ by less than Tolerance, so 1.000004 equals 1.0;
		/// the strict comparisons need a gap larger than Tolerance.
		/// </summary>
		internal const double Tolerance = 0.00001;
		internal static bool AreEqual(double left, double right) {
			return System.Math.Abs(left - right) < Tolerance;
		}
		internal static bool IsGreaterOrEqual(double left, double right) {
			return left > right || AreEqual(left, right);
		}
		internal static bool IsGreater(double left, double right) {
			return left > right + Tolerance;
		}
		internal static bool IsLessOrEqual(double left, double right) {
			return left < right || AreEqual(left, right);
		}
		internal static bool IsLess(double left, double right) {
			return left < right - Tolerance;
		}
		internal static bool IsNotEqual(double left, double right) {
			return !AreEqual(left, right);
		}
	}

	internal class PartSequence {
		private readonly VRSolver.JobPart[] parts;
		private readonly double weight;
		internal VRSolver.JobPart[] Parts {
			get { return parts; }
		}
		internal double Weight {
			get { return weight; }
		}
		internal PartSequence(VRSolver.JobPart[] parts, double weight) {
			this.parts = parts;
			this.weight = weight;
		}
	}
}
