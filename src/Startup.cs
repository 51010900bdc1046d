/*
 * Sets up the web app: MySQL-backed MyContext and MVC with endpoint routing off. It then builds
 * the pipeline in order: optional local-storage static files, open CORS, wwwroot static files,
 * then MVC.
 */
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Wlniao.IO;
using Wlniao.XServer;

public class Startup
{
    public Startup(IHostingEnvironment env)
    {

    }

    public void ConfigureServices(IServiceCollection services)
    {
        services.AddEntityFrameworkMySql().AddDbContext<Models.MyContext>();
        services.AddMvc(options => options.EnableEndpointRouting = false);
    }

    public void Configure(IApplicationBuilder app)
    {
        // With local storage on, the storage folder and its cache subfolder are created if missing
        // and served from the site root.
        if (XStorage.Local.Using)
        {
            var fpath = PathTool.Map(XStorage.Local.Path);
            if (!Directory.Exists(fpath))
            {
                Directory.CreateDirectory(fpath);
            }
            if (!Directory.Exists(PathTool.JoinPath(fpath, "cache")))
            {
                Directory.CreateDirectory(PathTool.JoinPath(fpath, "cache"));
            }
            app.UseStaticFiles(new StaticFileOptions()
            {
                FileProvider = new PhysicalFileProvider(fpath),
                RequestPath = new PathString()
            });
        }
        // Accepts any origin, method and header.
        app.UseCors(builder => builder.AllowAnyOrigin()
            .AllowAnyMethod()
            .AllowAnyHeader());
        app.UseStaticFiles();
        app.UseMvc();
        // Conventional routes: /mobile/flow/x maps to mobile.flow with path1 "x", and the bare
        // site root maps to desktop.enter.
        app.UseMvc(routes =>
        {
            routes.MapRoute("AppPath", "mobile/{action}/{path1}/{path2}", new { controller = "mobile", action = "enter", path1 = "", path2 = "" });
            routes.MapRoute("WebPath", "{action}/{op}", new { controller = "desktop", action = "enter", op = "" });
        });
    }
}
