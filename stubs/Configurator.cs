// Stand-in for the platform's configurator and hierarchy libraries (Lordetro.Em2s.Application.Configurator,
// Lordetro.Em2s.Configuration.Services, Lordetro.Em2s.Application.Hierarchy): the registered configurator
// objects and form metadata builders, the forms they build, and the default hierarchy.
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using FendaVia.Em2s.Runtime;
using Lordetro.Em2s.Configuration.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Lordetro.Em2s.Application.Configurator
{
    public class ConfiguratorOptions
    {
        private readonly List<Type> formMetadataBuilders = new();

        public List<Type> Objects { get; } = new();

        public void RegisterObject<T>() => Objects.Add(typeof(T));

        public void RegisterConfiguratorFormMetadataBuilder<T>() where T : IFormMetadataBuilder => formMetadataBuilders.Add(typeof(T));

        /// <summary>
        /// Creates each registered form metadata builder from the given services and runs it on one form metadata service.
        /// </summary>
        public FormMetadataService BuildForms(IServiceProvider services)
        {
            var forms = new FormMetadataService();
            foreach (var builderType in formMetadataBuilders)
                ((IFormMetadataBuilder)ActivatorUtilities.CreateInstance(services, builderType)).Configure(forms);
            return forms;
        }
    }

    public static class ConfiguratorFeatureExtensions
    {
        public static void Configurator(this RuntimeFeatures features, Action<ConfiguratorOptions> configure) =>
            configure(features.Get<ConfiguratorOptions>());
    }
}

namespace Lordetro.Em2s.Configuration.Services
{
    public interface IFormMetadataBuilder
    {
        void Configure(IFormMetadataService service);
    }

    public interface IFormMetadataService
    {
        FormMetadata<T> ForType<T>();
    }

    public class FormMetadata<T>
    {
        private readonly List<string> hiddenMembers;

        public FormMetadata(List<string> hiddenMembers)
        {
            this.hiddenMembers = hiddenMembers;
        }

        public FormMetadata<T> Hide(Expression<Func<T, object?>> member)
        {
            var body = member.Body is UnaryExpression conversion ? conversion.Operand : member.Body;
            hiddenMembers.Add(((MemberExpression)body).Member.Name);
            return this;
        }
    }

    /// <summary>
    /// Stand-in service: records, for each type named, the member names hidden.
    /// </summary>
    public class FormMetadataService : IFormMetadataService
    {
        public Dictionary<Type, List<string>> HiddenMembers { get; } = new();

        public FormMetadata<T> ForType<T>()
        {
            if (!HiddenMembers.TryGetValue(typeof(T), out var hiddenMembers))
                HiddenMembers[typeof(T)] = hiddenMembers = new List<string>();
            return new FormMetadata<T>(hiddenMembers);
        }
    }
}

namespace Lordetro.Em2s.Application.Hierarchy
{
    public class HierarchyDefinition
    {
        public HierarchyDefinition(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public static implicit operator string(HierarchyDefinition definition) => definition.Name;
    }

    public static class DefaultHierarchyDefinitions
    {
        public static HierarchyDefinition WorkspaceHierarchy { get; } = new("Workspace");
    }
}
