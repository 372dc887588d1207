using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace FreyjasFeeder;

/// <summary>
/// Reads a Wavefront OBJ file into a GameObject that FeederModel places under the feeder.
/// </summary>
internal static class ObjLoader
{
    /// <summary>
    /// Returns a root object with one child holding the MeshFilter, a MeshRenderer with a material
    /// of the given shader, and a BoxCollider fitting the mesh. Only v, vt, vn and f lines are
    /// read; a file that cannot be read or has no face gives null.
    /// </summary>
    internal static GameObject Load(string path, Shader shader)
    {
        var positions = new List<Vector3>();
        var uvs = new List<Vector2>();
        var normals = new List<Vector3>();
        var vertices = new List<Vector3>();
        var vertexUvs = new List<Vector2>();
        var vertexNormals = new List<Vector3>();
        var triangles = new List<int>();
        // One mesh vertex for each distinct v/vt/vn corner.
        var corners = new Dictionary<(int, int, int), int>();

        try
        {
            foreach (string line in File.ReadLines(path))
            {
                string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0)
                {
                    continue;
                }

                switch (parts[0])
                {
                    // x is negated because OBJ is right-handed and Unity is left-handed.
                    case "v":
                        positions.Add(new Vector3(-Number(parts[1]), Number(parts[2]), Number(parts[3])));
                        break;
                    case "vt":
                        uvs.Add(new Vector2(Number(parts[1]), Number(parts[2])));
                        break;
                    case "vn":
                        normals.Add(new Vector3(-Number(parts[1]), Number(parts[2]), Number(parts[3])));
                        break;
                    case "f":
                        var face = new List<int>();
                        for (int i = 1; i < parts.Length; i++)
                        {
                            string[] refs = parts[i].Split('/');
                            int v = Index(refs[0], positions.Count);
                            int vt = refs.Length > 1 && refs[1].Length > 0 ? Index(refs[1], uvs.Count) : -1;
                            int vn = refs.Length > 2 && refs[2].Length > 0 ? Index(refs[2], normals.Count) : -1;
                            if (!corners.TryGetValue((v, vt, vn), out int index))
                            {
                                index = vertices.Count;
                                corners[(v, vt, vn)] = index;
                                vertices.Add(positions[v]);
                                vertexUvs.Add(vt >= 0 ? uvs[vt] : new Vector2(0f, 0f));
                                vertexNormals.Add(vn >= 0 ? normals[vn] : Vector3.zero);
                            }
                            face.Add(index);
                        }

                        // A fan of triangles, each wound the other way round for the flipped x.
                        for (int i = 1; i + 1 < face.Count; i++)
                        {
                            triangles.Add(face[0]);
                            triangles.Add(face[i + 1]);
                            triangles.Add(face[i]);
                        }
                        break;
                }
            }
        }
        catch (Exception e)
        {
            FreyjasFeederPlugin.Log.LogWarning("Freyja's Feeder: could not read model " + path + ": " + e.Message);
            return null;
        }

        if (triangles.Count == 0)
        {
            return null;
        }

        var mesh = new Mesh
        {
            name = Path.GetFileNameWithoutExtension(path),
            vertices = vertices.ToArray(),
            uv = vertexUvs.ToArray(),
            normals = vertexNormals.ToArray(),
            triangles = triangles.ToArray()
        };

        var root = new GameObject(mesh.name);
        var child = new GameObject("Model");
        child.transform.SetParent(root.transform, false);
        child.AddComponent<MeshFilter>().sharedMesh = mesh;
        child.AddComponent<MeshRenderer>().sharedMaterial = new Material(shader);
        BoxCollider collider = child.AddComponent<BoxCollider>();
        Bounds bounds = mesh.bounds;
        collider.center = bounds.center;
        collider.size = bounds.size;
        return root;
    }

    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    /// <summary>
    /// OBJ indices count from 1; a negative one counts back from the last element read so far.
    /// </summary>
    private static int Index(string text, int count)
    {
        int index = int.Parse(text, CultureInfo.InvariantCulture);
        return index < 0 ? count + index : index - 1;
    }
}
