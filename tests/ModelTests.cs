/*
 * Checks the OBJ loader on a hand-written file, then the model that replaces the chest's visuals
 * on a placed feeder, the ModelFile = none opt-out, and the piece icon when a junk image is tried
 * first.
 */
using System;
using System.IO;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace FreyjasFeeder.Tests;

public class ModelTests : World
{
    [Fact]
    public void ObjLoaderTriangulatesEveryIndexFormAndFitsTheCollider()
    {
        Start();
        string path = Path.Combine(GameDirectory, "shape.obj");
        File.WriteAllLines(path, new[]
        {
            "# a quad and three triangles", "o Shape", "s off",
            "v 0 0 0", "v 2 0 0", "v 2 1 0", "v 0 1 0",
            "vt 0 0", "vt 1 0", "vt 1 1",
            "vn 0 0 1",
            "f 1/1/1 2/2/1 3/3/1 4/1/1",
            "f -4//1 -2//1 -1//1",
            "f 1 2 3",
            "f 1/1 3/3 4/1",
        });

        GameObject model = ObjLoader.Load(path, Shader.Find("Standard"));

        Mesh mesh = model.GetComponentInChildren<MeshFilter>().sharedMesh;
        // Corners differing in vt or vn are separate vertices: 4 + 3 + 3 + 3.
        Assert.Equal(13, mesh.vertexCount);
        // The four faces give 2 + 1 + 1 + 1 triangles, 15 indices in all.
        Assert.Equal(15, mesh.triangles.Length);
        // The quad's fan, wound the other way round, and x negated.
        Assert.Equal(new[] { 0, 2, 1, 0, 3, 2 }, mesh.triangles.Take(6));
        Assert.Equal(-2f, mesh.vertices[1].x);
        // In the second face, -2 is the third of the four positions.
        Assert.Equal((-2f, 1f), (mesh.vertices[5].x, mesh.vertices[5].y));
        BoxCollider collider = model.GetComponentInChildren<BoxCollider>();
        // With x negated, the positions span x from -2 to 0 and y from 0 to 1, so the box centre
        // is (-1, 0.5, 0) and its size (2, 1, 0), flat in z.
        Assert.Equal((-1f, 0.5f, 0f), (collider.center.x, collider.center.y, collider.center.z));
        Assert.Equal((2f, 1f, 0f), (collider.size.x, collider.size.y, collider.size.z));
        Assert.Equal("Standard", model.GetComponentInChildren<MeshRenderer>().sharedMaterial.shader.name);

        File.WriteAllLines(path, new[] { "v 0 0 0", "v 1 0 0", "v 1 1 0" });
        // Positions with no face line give null, as does a missing file.
        Assert.Null(ObjLoader.Load(path, null));
        Assert.Null(ObjLoader.Load(Path.Combine(GameDirectory, "missing.obj"), null));
    }

    [Fact]
    public void PlacedFeederWearsTheModelInsteadOfTheChest()
    {
        Start("[6 - Visuals]", "ModelOffsetY = 0.5");
        // The model child is already on the registered prefab before any feeder is placed.
        Assert.NotNull(PrefabManager.Instance.GetPrefab(FeederPiece.PrefabName).transform.Find("FeederModel"));

        Container feeder = Feeder(0f, 0f);

        Transform model = feeder.transform.Find("FeederModel");
        // ModelOffsetY lifts the model 0.5 above the feeder.
        Assert.Equal(0.5f, model.localPosition.y);
        Assert.True(model.GetComponentInChildren<BoxCollider>(true).enabled);
        MeshRenderer renderer = model.GetComponentInChildren<MeshRenderer>(true);
        Assert.True(renderer.enabled);
        Assert.Equal("Custom/Creature", renderer.sharedMaterial.shader.name);
        Assert.Equal(8, model.GetComponentInChildren<MeshFilter>(true).sharedMesh.vertexCount);
        // The chest's own parts stay in place but lose their mesh, renderer and collider.
        foreach (string part in new[] { "New", "Lid" })
        {
            GameObject chestPart = feeder.transform.Find(part).gameObject;
            Assert.Null(chestPart.GetComponent<MeshFilter>().sharedMesh);
            Assert.False(chestPart.GetComponent<MeshRenderer>().enabled);
            Assert.False(chestPart.GetComponent<BoxCollider>().enabled);
        }
    }

    [Fact]
    public void ModelFileNoneKeepsTheChestVisuals()
    {
        Start("[6 - Visuals]", "ModelFile = none");

        Container feeder = Feeder(0f, 0f);

        Assert.Null(feeder.transform.Find("FeederModel"));
        Assert.True(feeder.transform.Find("New").GetComponent<MeshRenderer>().enabled);
        // With no model, the chest's renderer and collider stay on.
        Assert.True(feeder.transform.Find("New").GetComponent<BoxCollider>().enabled);
    }

    [Fact]
    public void IconFileBecomesThePieceIconPassingOverBytesThatAreNoImage()
    {
        // A .jpg is tried before the shipped .png beside the dll.
        string junk = Path.Combine(AppContext.BaseDirectory, "FreyjasFeeder_icon.jpg");
        File.WriteAllText(junk, "no image");
        try
        {
            Start();
        }
        finally
        {
            // Deleted again at once, so no other test finds the junk file beside the dll.
            File.Delete(junk);
        }

        Sprite icon = PrefabManager.Instance.GetPrefab(FeederPiece.PrefabName).GetComponent<Piece>().m_icon;
        // Width 64 shows the junk .jpg was passed over, since the stub's LoadImage refuses bytes
        // without a PNG or JPEG header, and the shipped .png was used.
        Assert.Equal(64, icon.texture.width);
    }
}
