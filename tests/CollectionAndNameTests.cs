/*
 * Checks which change events the observable dictionary raises for add, replace, remove and refill,
 * and how file-name validation reports empty or invalid names.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using Xunit;

namespace Rendario.Applications.Perseus.Project.Tests
{
    public class CollectionAndNameTests
    {
        /// <summary>
        /// Minimal ICloneable that returns a new instance, so the test can tell whether FillFrom
        /// cloned the value it was given.
        /// </summary>
        private class Cloneable : ICloneable
        {
            public object Clone() => new Cloneable();
        }

        [Fact]
        public void ObservableDictionaryAnnouncesEveryChange()
        {
            var dictionary = new ObservableDictionary<string, object>();
            var actions = new List<NotifyCollectionChangedAction>();
            dictionary.CollectionChanged += (s, e) => actions.Add(e.Action);

            dictionary.Add("a", 1);
            // Writing an existing key through the indexer raises Replace, while writing a new key
            // raises Add.
            dictionary["a"] = 2;
            dictionary["b"] = 3;
            Assert.True(dictionary.Remove("b"));
            // Removing a missing key returns false and raises no event, which is why only one
            // Remove appears in the expected actions.
            Assert.False(dictionary.Remove("missing"));
            var source = new Cloneable();
            // FillFrom with the flag set replaces the whole content with a single Reset and clones
            // ICloneable values, so "c" is the only key left and holds a different object.
            dictionary.FillFrom(new Dictionary<string, object> { { "c", source } }, true);

            Assert.Equal(new[]
            {
                NotifyCollectionChangedAction.Add, NotifyCollectionChangedAction.Replace, NotifyCollectionChangedAction.Add,
                NotifyCollectionChangedAction.Remove, NotifyCollectionChangedAction.Reset,
            }, actions.ToArray());
            Assert.Equal(new[] { "c" }, dictionary.Keys);
            Assert.NotSame(source, dictionary["c"]);
        }

        [Fact]
        public void FileNamesMustNotBeEmptyNorHoldInvalidCharacters()
        {
            string message;

            // A name made only of whitespace counts as empty, and the message is built from the
            // label passed in.
            Assert.True(FileNameHelper.IsInvalid("   ", "Layer name", out message));
            Assert.Equal("Layer name cannot be empty", message);
            Assert.True(FileNameHelper.IsInvalid("a/b", "Layer name", out message));
            Assert.StartsWith("Layer name cannot contain any of these characters:", message);
            Assert.False(FileNameHelper.IsInvalid("Scan 1", "Layer name", out message));
            // A valid name yields an empty message rather than null.
            Assert.Equal(string.Empty, message);
        }
    }
}
