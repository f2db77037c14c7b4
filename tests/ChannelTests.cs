/*
 * Checks three behaviours of channel definitions: fresh Guids that keep each channel in its group,
 * copies and clones that carry every setting, and change notifications that reach both the
 * channel's own listeners and the layer that owns it. The constructor registers the test services
 * before each test, since xUnit builds a new instance of the class for every test method. Each
 * test builds its own layer or channel, so the tests share no state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Media;
using Xunit;

namespace Rendario.Applications.Perseus.Project.Tests
{
    public class ChannelTests
    {
        public ChannelTests()
        {
            TestHost.RegisterServices();
        }

        [Fact]
        public void NewChannelGuidsKeepEachChannelInItsGroup()
        {
            // The new layer already holds a channel at index 0, which the test puts in a new
            // group; a second channel is added with no group, so both cases are covered.
            var layer = new TileLayer(2, 2);
            var group = new ChannelGroup();
            layer.ChannelGroups.Add(group);
            var channel = layer.ChannelDefinitions[0];
            channel.GroupGuid = group.Guid;
            var loose = new ChannelDefinition();
            layer.ChannelDefinitions.Add(loose);
            // The old Guids are saved before the reassignment so the asserts can check that every
            // channel and the group received a new one.
            var old = new[] { channel.Guid, group.Guid, loose.Guid };

            layer.AssignChannelsGuids();

            Assert.DoesNotContain(channel.Guid, old);
            Assert.DoesNotContain(group.Guid, old);
            Assert.DoesNotContain(loose.Guid, old);
            // The grouped channel's GroupGuid must follow its group's new Guid, while the loose
            // channel keeps Guid.Empty and gains no group.
            Assert.Equal(group.Guid, channel.GroupGuid);
            Assert.Equal(Guid.Empty, loose.GroupGuid);
        }

        [Fact]
        public void CopyAndCloneKeepEverySetting()
        {
            // Many properties are set here so that the reflection check below compares values
            // actually written rather than defaults.
            var channel = new ChannelDefinition
            {
                GroupGuid = Guid.NewGuid(), DisplayName = "EDS", DisplayNameLocked = true, DisplayOrder = 3,
                DisplayColor = Colors.White, IntensityColor = Colors.Gray, IsVisible = false, IsAdditive = true, Opacity = 0.25,
                Gamma = 2, InvertIntensity = true, UserMinPixelIntensity = 10, UserMaxPixelIntensity = 200,
                SourceZeroIsTransparent = true, SaturationWarningEnabled = true, LookupTableName = "Fire",
                IsSelectable = false, CanBeStitched = false,
            };
            channel.SetMetadata("detector", "ETD");
            channel.ColorMaps.Add(new ColorMap { Color = Colors.White, IsSolid = true, UserMinPixelIntensity = 1, UserMaxPixelIntensity = 9 });

            // Copy and Clone go through the same asserts: each must have a new Guid but otherwise
            // equal settings.
            foreach (var copy in new[] { channel.Copy(), (ChannelDefinition)channel.Clone() })
            {
                Assert.NotEqual(channel.Guid, copy.Guid);
                foreach (var property in typeof(ChannelDefinition).GetProperties())
                {
                    // Only value-type and string properties are compared by value, with the
                    // property name as the failure message. Guid is skipped because it must
                    // differ, and metadata and colour maps are checked on their own below.
                    if (property.Name != nameof(ChannelDefinition.Guid) && (property.PropertyType.IsValueType || property.PropertyType == typeof(string)))
                        Assert.True(Equals(property.GetValue(channel), property.GetValue(copy)), property.Name);
                }
                Assert.Equal("ETD", copy.Metadata["detector"]);
                var colorMap = Assert.Single(copy.ColorMaps);
                // The colour map must be a separate object with equal values, so editing the
                // copy's map cannot change the original's.
                Assert.NotSame(channel.ColorMaps[0], colorMap);
                Assert.True(colorMap.IsSolid);
                Assert.Equal(9, colorMap.UserMaxPixelIntensity);
            }
        }

        [Fact]
        public void ChangesAreAnnouncedToTheChannelsListenersAndTheLayer()
        {
            var layer = new TileLayer(1, 1);
            var channel = layer.ChannelDefinitions[0];
            var channelChanges = new List<string>();
            var layerChanges = new List<string>();
            channel.PropertyChanged += (s, e) => channelChanges.Add(e.PropertyName);
            layer.PropertyChanged += (s, e) => layerChanges.Add(e.PropertyName);
            var visibleChanged = 0;
            channel.IsVisibleChanged += (s, e) => visibleChanged++;

            // IsVisible is set to false twice, yet IsVisibleChanged is expected once, so assigning
            // the value it already holds must raise nothing.
            channel.IsVisible = false;
            channel.IsVisible = false;
            channel.IsAdditive = true;
            channel.ApplyChanges();
            var group = new ChannelGroup();
            layer.ChannelGroups.Add(group);
            // The group is added after the layer listener was attached, and its change must still
            // reach the layer under a path made of the collection name and the index.
            group.DisplayName = "PMTs";

            Assert.Equal(1, visibleChanged);
            // The exact list shows that changing IsVisible also announces ZeroIsTransparent. It
            // also shows that ApplyChanges raises no PropertyChanged on the channel, yet reaches
            // the layer as ChannelDefinitions.ChangesApplied.
            Assert.Equal(new[] { "IsVisible", "ZeroIsTransparent", "IsAdditive" }, channelChanges);
            Assert.Contains("ChannelDefinitions.ChangesApplied", layerChanges);
            Assert.Contains("ChannelGroups[0].DisplayName", layerChanges);
        }
    }
}
