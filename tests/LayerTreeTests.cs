/*
 * Tests of the layer tree: how groups pass visibility and Guids down to their children, how the
 * project picks unique names and folders, and how a tree survives serialization. Children learn
 * their parent's Guid and visibility when they are added and again when a loaded tree is rebuilt;
 * the save/load tests check that this link holds after DataContractSerializer reads the tree back.
 * The last test edits the serialized XML by hand to check that a member stored in an older
 * position is still read from the extension data.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Media;
using Maps.Plugins.DataTypes;
using Xunit;
using DataContractSerializer = Maps.Common.Utils.DataContractSerializer;

namespace Rendario.Applications.Perseus.Project.Tests
{
    public class LayerTreeTests
    {
        public LayerTreeTests()
        {
            TestHost.RegisterServices();
        }

        [Fact]
        public void AGroupPassesItsVisibilityAndGuidToItsChildren()
        {
            // Three levels of nesting, so the tests can check that a change reaches more than the
            // direct children.
            var group = new LayerGroup();
            var subGroup = new LayerGroup();
            var annotation = new AnnotationLayer();
            var grandChild = new AnnotationLayer();
            annotation.Layers.Add(grandChild);
            subGroup.Layers.Add(annotation);
            group.Layers.Add(subGroup);

            Assert.Equal(group.Guid, subGroup.ParentGuid);
            Assert.Equal(subGroup.Guid, annotation.ParentGuid);

            // Hiding the group reaches every level through ParentVisible, while each layer's own
            // Visible stays true.
            group.Visible = false;
            Assert.False(subGroup.ParentVisible);
            Assert.False(annotation.ParentVisible);
            Assert.False(grandChild.ParentVisible);
            Assert.True(annotation.Visible);

            group.Visible = true;
            annotation.Visible = false;
            Assert.True(annotation.ParentVisible);
            // ParentVisible combines every ancestor: the group is shown again, but the grandchild
            // stays hidden because its direct parent is not.
            Assert.False(grandChild.ParentVisible);
        }

        [Fact]
        public void NewGuidsReachTheWholeTreeWithTheirMetadataLocations()
        {
            var group = new LayerGroup();
            var annotation = new AnnotationLayer();
            var grandChild = new AnnotationLayer();
            annotation.Layers.Add(grandChild);
            group.Layers.Add(annotation);
            var old = new[] { group.Guid, annotation.Guid, grandChild.Guid };

            // AssignNewGuid renews the Guid of every layer in the tree, not only the one it is
            // called on.
            group.AssignNewGuid();

            var renewed = new[] { group.Guid, annotation.Guid, grandChild.Guid };
            // No Guid in the new set matches any old one, and each metadata location follows its
            // new Guid.
            Assert.Empty(renewed.Intersect(old));
            Assert.Equal(group.Guid.ToString(), group.MetaDataLocation);
            Assert.Equal(annotation.Guid.ToString(), annotation.MetaDataLocation);
            Assert.Equal(grandChild.Guid.ToString(), grandChild.MetaDataLocation);
        }

        [Fact]
        public void TheProjectGivesLayersUniqueNamesAndFolders()
        {
            var folder = TestHost.NewFolder();
            var project = new PerseusProject(folder);
            var group = new LayerGroup();
            // The group already holds a layer named Scan with a folder of the same name.
            group.Layers.Add(new LayerGroup { DisplayName = "Scan", ProjectFileSystemPath = "Scan" });
            // A folder named Overview exists on disk without any layer, so only the folder name
            // collides.
            Directory.CreateDirectory(Path.Combine(folder, "Overview"));

            var second = new LayerGroup { DisplayName = "scan" };
            // Names are compared without case: scan clashes with Scan and becomes scan (2), and
            // with the third argument true the folder takes the same name.
            project.AssignUniqueLayerName(group, second, true);
            var overview = new LayerGroup { DisplayName = "Overview" };
            // The display name Overview is free, so it stays; the folder is taken, so only the
            // path gets (2).
            project.AssignUniqueLayerName(group, overview, true);
            var keepsPath = new LayerGroup { DisplayName = "Scan", ProjectFileSystemPath = "kept" };
            // With the third argument false the existing path is kept and only the display name is
            // made unique.
            project.AssignUniqueLayerName(group, keepsPath, false);

            Assert.Equal("scan (2)", second.DisplayName);
            Assert.Equal("scan (2)", second.ProjectFileSystemPath);
            Assert.Equal("Overview", overview.DisplayName);
            Assert.Equal("Overview (2)", overview.ProjectFileSystemPath);
            Assert.Equal("Scan (2)", keepsPath.DisplayName);
            Assert.Equal("kept", keepsPath.ProjectFileSystemPath);
            Assert.Equal(Path.Combine(folder, "scan (2)"), project.GetLayerFolderPath(second));
            Assert.Equal(second.Guid.ToString(), PerseusProject.GetMetadataLocation(second));
        }

        [Fact]
        public void ALayerTreeIsSavedAndLoadedWithItsChildrenAndSettings()
        {
            // Every setting that must survive the round trip gets a value that differs from its
            // default.
            var group = new LayerGroup { DisplayName = "Samples", Opacity = 0.5, IsExpanded = true, Permissions = LayerPermission.Move };
            group.Metadata["operator"] = "ada";
            var annotation = new AnnotationLayer { DisplayName = "Area", Notes = "grain", Visible = false };
            annotation.TransformHistory.Add(new TransformData(new Matrix(2, 0, 0, 2, 1, 1), "scale"));
            annotation.Layers.Add(new AnnotationLayer());
            group.Layers.Add(annotation);

            LayerGroup loaded;
            using (var stream = new MemoryStream())
            {
                // The stream is rewound before reading, since Serialize leaves the position at the
                // end.
                DataContractSerializer.Serialize(stream, group);
                stream.Position = 0;
                loaded = DataContractSerializer.Deserialize<LayerGroup>(stream);
            }

            Assert.Equal(group.Guid, loaded.Guid);
            Assert.Equal("Samples", loaded.DisplayName);
            Assert.Equal(0.5, loaded.Opacity);
            Assert.True(loaded.IsExpanded);
            Assert.Equal(LayerPermission.Move, loaded.Permissions);
            Assert.Equal("ada", loaded.Metadata["operator"]);
            var child = Assert.IsType<AnnotationLayer>(Assert.Single(loaded.Layers));
            Assert.Equal("grain", child.Notes);
            Assert.False(child.Visible);
            Assert.Equal(new Matrix(2, 0, 0, 2, 1, 1), child.TransformHistory.Single().Transform);
            // The metadata location of the loaded child still follows its Guid.
            Assert.Equal(child.Guid.ToString(), child.MetaDataLocation);

            // Each layer hears again whether its parent is shown: the group is, the hidden area is not.
            Assert.True(child.ParentVisible);
            Assert.False(child.Layers.Single().ParentVisible);
            // Toggling the group's visibility shows that the loaded child is still linked to its
            // parent.
            loaded.Visible = false;
            loaded.Visible = true;
            Assert.True(child.ParentVisible);
            // So does a hidden group, or a layer, loaded on its own.
            var hiddenGroup = new LayerGroup { Visible = false };
            hiddenGroup.Layers.Add(new AnnotationLayer());
            // The hidden state of a group saved alone also reaches its child after loading.
            Assert.False(TestHost.SaveAndLoad(hiddenGroup).Layers.Single().ParentVisible);
            Assert.True(TestHost.SaveAndLoad(new AnnotationLayer()).ParentVisible);

            // The loaded tree is live again: a layer added later hears the group's visibility.
            var later = new AnnotationLayer();
            loaded.Layers.Add(later);
            // A layer added after loading takes the group's visibility only once
            // UpdateVisibilityFromParent passes it down.
            loaded.UpdateVisibilityFromParent(true);
            Assert.True(later.ParentVisible);
            loaded.Visible = false;
            Assert.False(later.ParentVisible);
        }

        [Fact]
        public void MembersOfOlderFilesAreReadFromTheExtensionData()
        {
            var layer = new AnnotationLayer();
            string xml;
            using (var stream = new MemoryStream())
            {
                DataContractSerializer.Serialize(stream, layer);
                xml = Encoding.UTF8.GetString(stream.ToArray());
            }
            // An older version wrote the metadata location after the members of the layer class.
            var element = $"<metaDataLocation>{layer.Guid}</metaDataLocation>";
            Assert.Contains(element, xml);
            // The index of the root's closing tag, where the element is put back at the end of the
            // layer.
            var root = xml.LastIndexOf("</", StringComparison.Ordinal);
            // The metadata location element is taken out of its place and written again just
            // before the closing root tag with a new value.
            xml = xml.Remove(root).Replace(element, "") + "<metaDataLocation>old-location</metaDataLocation>" + xml.Substring(root);

            AnnotationLayer loaded;
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(xml)))
            {
                loaded = DataContractSerializer.Deserialize<AnnotationLayer>(stream);
            }

            // Loading must still pick up the moved element, through the extension data.
            Assert.Equal("old-location", loaded.MetaDataLocation);
        }
    }
}
