using System.Windows;
using System.Windows.Controls;
namespace Pelvovo.Intelligence;
public sealed class AddSourceWindow:Window
{
 readonly TextBox _url=new(), _name=new(), _category=new();
 public string Url=>_url.Text.Trim(); public string DisplayName=>_name.Text.Trim(); public string Category=>_category.Text.Trim();
 public AddSourceWindow(FeedSource? source=null)
 {
  Title=source is null?"Add source":"Edit source"; Width=480; Height=470; ResizeMode=ResizeMode.NoResize; WindowStartupLocation=WindowStartupLocation.CenterOwner; Background=AppTheme.Get("Panel");
  var root=new StackPanel{Margin=new Thickness(24)};
  root.Children.Add(new TextBlock{Text=source is null?"Add an RSS or Atom feed":"Edit monitored source",FontSize=20,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,0,0,8)});
  root.Children.Add(new TextBlock{Text="The feed is checked before the changes are saved.",Foreground=AppTheme.Get("Muted"),Margin=new Thickness(0,0,0,14)});
  root.Children.Add(new TextBlock{Text="Display name (optional)",Foreground=AppTheme.Get("Muted"),Margin=new Thickness(0,0,0,5)}); _name.Margin=new Thickness(0,0,0,12); _name.Padding=new Thickness(10); _name.Text=source?.Name??""; _name.ToolTip="Optional display name"; root.Children.Add(_name);
  root.Children.Add(new TextBlock{Text="Feed or site URL",Foreground=AppTheme.Get("Muted"),Margin=new Thickness(0,0,0,5)}); _url.Margin=new Thickness(0,0,0,12); _url.Padding=new Thickness(10); _url.Text=source?.Url??"https://"; root.Children.Add(_url);
  root.Children.Add(new TextBlock{Text="Category",Foreground=AppTheme.Get("Muted"),Margin=new Thickness(0,0,0,5)}); _category.Margin=new Thickness(0,0,0,16); _category.Padding=new Thickness(10); _category.Text=source?.Category??"General"; root.Children.Add(_category);
// The check runs only when Save is clicked. Any absolute http or https address is accepted,
// including one with a path or query, and other schemes are refused. Only a passing URL sets
// DialogResult, which closes the dialog.
var save=new Button{Content=source is null?"Add source":"Save source",HorizontalAlignment=HorizontalAlignment.Right,Padding=new Thickness(18,9,18,9)};save.Click+=(_,_)=>{if(!Uri.TryCreate(Url,UriKind.Absolute,out var u)||(u.Scheme!="http"&&u.Scheme!="https")){MessageBox.Show(this,"Enter a valid HTTP or HTTPS URL.");return;}DialogResult=true;};root.Children.Add(save);Content=root;
 }
}
