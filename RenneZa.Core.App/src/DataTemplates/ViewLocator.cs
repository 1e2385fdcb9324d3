/*
 * Builds the view control for a view model object by data-template lookup. Build first checks the
 * explicit view-model-to-view map given to the constructor. Otherwise it derives a view type name
 * from the view model's full name and searches the assemblies collected at construction. The view
 * comes from the Ioc container, or from a parameterless constructor in the designer, and gets the
 * view model as DataContext before RegisterAndLoad wires its lifecycle.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using CommunityToolkit.Mvvm.DependencyInjection;
using RenneZa.Core.App.ViewModels;
using RenneZa.Core.App.Extensions;
using System;

namespace RenneZa.Core.App.DataTemplates;

public class ViewLocator : IDataTemplate
{
    private readonly Assembly[] _assemblies;
    private Dictionary<Type, Type> _customViewRegistration;

    public ViewLocator(Dictionary<Type, Type> customViewRegistration)
    {
        _customViewRegistration = customViewRegistration;

        // Only assemblies holding a type whose full name starts with "RenneZa." are searched;
        // GetTypes throws if an assembly cannot load its types.
        _assemblies = AppDomain.CurrentDomain.GetAssemblies()
            .Where(x => x.GetTypes().Any(t => t.FullName?.StartsWith("RenneZa.") == true))
            .ToArray();
    }

    public ViewLocator() : this(new Dictionary<Type, Type>())
    {
        
    }

    public Control Build(object? data)
    {
        if (data is null)
        {
            return new TextBlock { Text = "No VM provided" };
        }

        var viewModelType = data.GetType();
        if (!_customViewRegistration.TryGetValue(viewModelType, out var viewType))
        {
            // Every "ViewModel" in the full name is replaced, so
            // RenneZa.Core.App.ViewModels.MainViewModel becomes RenneZa.Core.App.Views.MainView;
            // the first assembly defining that name wins.
            var name = data.GetType().FullName!.Replace("ViewModel", "View");

            foreach (var assembly in _assemblies)
            {
                viewType = assembly.GetType(name);
                if (viewType != null)
                {
                    break;
                }
            }
        }

        if (viewType is null)
        {
            return new TextBlock { Text = "Failed to find view" };
        }

        var control = (Design.IsDesignMode ? Activator.CreateInstance(viewType) : Ioc.Default.GetService(viewType)) as Control;

        if (control != null)
        {
            control.DataContext = data;
            control.RegisterAndLoad();
            return control;
        }


        // Reached when the container has no service for the view type or the instance isn't a
        // Control.
        return new TextBlock { Text = $"VM Not Registered: {data.GetType()}" };

    }

    public bool Match(object? data)
    {
        return data is ViewModelBase;
    }
}
