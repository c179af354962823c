/*
 * Model binder that takes the first raw value for the model name and parses it as JSON into the
 * model type with Json.NET. Parse errors are reported through model state instead of being thrown.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Newtonsoft.Json;

public class JsonModelBinder : IModelBinder
{
    public Task BindModelAsync(ModelBindingContext bindingContext)
    {
        if (bindingContext == null)
        {
            throw new ArgumentNullException(nameof(bindingContext));
        }

        var valueProviderResult = bindingContext.ValueProvider.GetValue(bindingContext.ModelName);

        // A missing value leaves Result unset, which MVC treats as a failed bind rather than an
        // error.
        if (valueProviderResult != ValueProviderResult.None)
        {
            // Recording the raw value keeps it available for redisplay and validation messages
            // even when parsing fails.
            bindingContext.ModelState.SetModelValue(bindingContext.ModelName, valueProviderResult);

            var valueAsString = valueProviderResult.FirstValue;

            // Only the first value is parsed; JSON that deserializes to null also leaves the
            // result unset, and text that is not JSON is a model-state error.
            object result;
            try
            {
                result = JsonConvert.DeserializeObject(valueAsString, bindingContext.ModelType);
            }
            catch (JsonException e)
            {
                bindingContext.ModelState.TryAddModelError(bindingContext.ModelName, e.Message);
                return Task.CompletedTask;
            }

            if (result != null)
            {
                bindingContext.Result = ModelBindingResult.Success(result);

                return Task.CompletedTask;
            }
        }

        return Task.CompletedTask;
    }
}
